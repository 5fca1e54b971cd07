/*
 * Builds the shared state and every page view model once, then switches pages on messages. The
 * constructor loads and dumps UserPrefs, then connects the DataSourceWrapper to the preferred
 * calendar provider, or to the Null provider when that one is not available. It then creates each
 * view model with itself as owner, pairs each with a new view in _pages, and registers for
 * NavigateMessage last. Navigate looks a page up by ViewName, makes its view CurrentView, which
 * raises PropertyChanged for the window's binding, and calls Activated with the message's State.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MynaData;
using MynaDataCommon;
using MynaRecorder.Recording;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Owns the preferences, the calendar data source and every page; a NavigateMessage shows the
    /// page with that ViewName and activates it.
    /// </summary>
    class MainWindowViewModel : ViewModelBase
    {
        public UserPrefs UserPreferences { get; private set; }
        public DataSourceWrapper DataSource { get; private set; }
        public Window TheView { get; private set; }

        public HomePageViewModel HomePageVM { get; private set; }
        public CalendarViewModel CalendarVM { get; private set; }
        public RecordingsViewModel RecordingsVM { get; private set; }
        public AccountViewModel AccountVM { get; private set; }
        public SettingsViewModel SettingsVM { get; private set; }
        public DeviceSettingsViewModel DeviceSettingsVM { get; private set; }
        public ConfigureMicrophoneViewModel ConfigureMicrophoneVM { get; private set; }
        public VARAutoConfigureViewModel VARAutoConfigureVM { get; private set; }
        public PostProductionViewModel PostProductionVM { get; private set; }
        public AboutViewModel AboutVM { get; private set; }

        /// <summary>
        /// Pages by ViewName: the view shown and the view model it binds to.
        /// </summary>
        private readonly Dictionary<string, Tuple<UserControl, IView>> _pages = new Dictionary<string, Tuple<UserControl, IView>>();

        private UserControl _currentView;
        public UserControl CurrentView
        {
            get { return _currentView; }
            private set { _currentView = value; RaisePropertyChanged("CurrentView"); }
        }

        /// <summary>
        /// Re-checked on every read, so it becomes true as soon as the Whisper executable exists on
        /// disk; nothing here raises PropertyChanged for it.
        /// </summary>
        public bool whisper_is_installed => File.Exists(TranscriptionPostProcessor.WhisperExe);
        public bool is_downloading_whisper { get; set; }

        public static string VersionString()
        {
            // Version.ToString gives all four parts of the assembly version, e.g. 1.2.0.0.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public MainWindowViewModel(Window view)
        {
            TheView = view;
            UserPreferences = new UserPrefs();
            UserPreferences.Dump();

            DataSource = new DataSourceWrapper(UserPreferences);
            var provider = UserPreferences.CalendarDataSource;
            // Connect always gets a usable provider: for example, a saved Google source that
            // DataSourceAvailable rejects is replaced by DataProvider.Null.
            DataSource.Connect(DataSourceWrapper.DataSourceAvailable(provider) ? provider : ICalendarDataSource.DataProvider.Null);

            // CalendarViewModel reads RecordingsVM and the connected source when it is built.
            RecordingsVM = new RecordingsViewModel();
            CalendarVM = new CalendarViewModel(this);
            HomePageVM = new HomePageViewModel(this);
            AccountVM = new AccountViewModel(this);
            SettingsVM = new SettingsViewModel(this);
            DeviceSettingsVM = new DeviceSettingsViewModel(this);
            ConfigureMicrophoneVM = new ConfigureMicrophoneViewModel(this);
            VARAutoConfigureVM = new VARAutoConfigureViewModel(this);
            PostProductionVM = new PostProductionViewModel(this);
            AboutVM = new AboutViewModel(this);

            // These three views are kept in locals because their view models also hold a TheView
            // reference besides the page entry.
            var deviceView = new DeviceSettingsView();
            var micView = new ConfigureMicrophoneView();
            var varView = new VARAutoConfigureView();
            DeviceSettingsVM.TheView = deviceView;
            ConfigureMicrophoneVM.TheView = micView;
            VARAutoConfigureVM.TheView = varView;

            AddPage(HomePageViewModel.ViewName, new HomePageView(), HomePageVM);
            AddPage(CalendarViewModel.ViewName, new CalendarView(), CalendarVM);
            AddPage(AccountViewModel.ViewName, new AccountView(), AccountVM);
            AddPage(SettingsViewModel.ViewName, new SettingsView(), SettingsVM);
            AddPage(DeviceSettingsViewModel.ViewName, deviceView, DeviceSettingsVM);
            AddPage(ConfigureMicrophoneViewModel.ViewName, micView, ConfigureMicrophoneVM);
            AddPage(VARAutoConfigureViewModel.ViewName, varView, VARAutoConfigureVM);
            AddPage(PostProductionViewModel.ViewName, new PostProductionView(), PostProductionVM);
            AddPage(AboutViewModel.ViewName, new AboutView(), AboutVM);

            // Registered after all pages are added, so no navigation message can look up a page
            // that is not yet in _pages.
            Messenger.Default.Register<NavigateMessage>(this, Navigate);
        }

        private void AddPage(string viewName, UserControl view, IView vm)
        {
            view.DataContext = vm;
            // Dictionary.Add throws on a duplicate ViewName, so two view models sharing a name
            // make the constructor fail.
            _pages.Add(viewName, Tuple.Create(view, vm));
        }

        private void Navigate(NavigateMessage message)
        {
            Tuple<UserControl, IView> page;
            if (!_pages.TryGetValue(message.ViewName, out page))
            {
                // An unknown name leaves the current view as it was.
                MynaGlobal.Log.Error("No page named " + message.ViewName);
                return;
            }
            // The view becomes current before Activated runs, so the page is already showing while
            // it takes in its state.
            CurrentView = page.Item1;
            page.Item2.Activated(message.State);
        }
    }
}
