/*
 * Drives the account page, where the user signs in to or out of a calendar provider through
 * MainVM.DataSource and validates the subscription through the OAuth2 singleton. The constructor
 * wraps each private action in a RelayCommand. Almost every bound property is computed from
 * DataSrc or OAuth2 on each read rather than stored, so each action ends by calling RPP to raise
 * change events for all of them. AwaitLogin shows a wait bar while a login is awaited. Navigation
 * happens by sending a NavigateMessage through the MVVM Light Messenger. Activated, called each
 * time the page is shown, handles the app-start case.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MynaData;
using MynaDataCommon;
using MynaRecorder.Subscription;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MynaRecorder.ViewModels {
    partial class AccountViewModel : ViewModelBase, IView {
        /// <summary>
        /// Calendar and subscription sign-in page.
        /// </summary>
        public const string ViewName = "Account";

        /// <summary>
        /// Backing field for AwaitLogin; write through that property so WaitBarVisibility is
        /// raised.
        /// </summary>
        private bool        _awaitLogin;

        /// <summary>
        /// Keys into ImageBin, one per DataProvider: Google, Outlook and Exchange.
        /// </summary>
        private const int GOOGLE_CALENDAR   = 0;
        private const int OUTLOOKCALENDAR   = 1;
        private const int EXCHANGE_CALENDAR = 2;

        /// <summary>
        /// Also run from Activated on app start, not only from the view.
        /// </summary>
        public ICommand ReturnCommand { get; private set; }
        public ICommand NavigateCalendarCommand { get; private set; }
        public ICommand OutlookLoginCommand { get; private set; }
        public ICommand GoogleLoginCommand { get; private set; }
        public ICommand ExchangeLoginCommand { get; private set; }
        public ICommand CalendarSignoutCommand { get; private set; }
        public ICommand MynaSignInSignOutCommand { get; private set; }
        public ICommand MynaRegisterCommand { get; private set; }

        /// <summary>
        /// Shared main view model; supplies DataSource, and TheView as the owner window for
        /// subscription sign-in.
        /// </summary>
        private MainWindowViewModel MainVM { get; set; }


        /// <summary>
        /// Dereferences MainVM.DataSource, so members using it fail if DataSource is null; only
        /// DataProviderImage checks for that.
        /// </summary>
        private ICalendarDataSource DataSrc => MainVM.DataSource.Src;
        /// <summary>
        /// Filled once in the constructor; BI and DataProviderImage read it.
        /// </summary>
        internal Dictionary<int, BitmapImage> ImageBin { get; private set; }


        /// <summary>
        /// Both members are constants, with no dependency on sign-in state.
        /// </summary>
        public Visibility SubscriptionVisible { get => Visibility.Visible; }
        public string subscriptionText => "Myna Subscription";


        private BitmapImage BI(int id) {
            // Throws for a key not in ImageBin; only the three constants are ever added.
            return ImageBin[id];
        }

        /// <summary>
        /// Maps the connected provider to its logo, so a Google connection gives the Google400
        /// image; any other provider value gives null.
        /// </summary>
        public BitmapImage DataProviderImage {
            get {
                // Checked before DataSrc is touched, because DataSrc dereferences DataSource.
                if(MainVM.DataSource == null) return null;

                if(DataSrc.Provider == ICalendarDataSource.DataProvider.Google)
                    return BI(GOOGLE_CALENDAR);

                if(DataSrc.Provider == ICalendarDataSource.DataProvider.Outlook)
                    return BI(OUTLOOKCALENDAR);

                if(DataSrc.Provider == ICalendarDataSource.DataProvider.Exchange)
                    return BI(EXCHANGE_CALENDAR);

                return null;
            }
        }

        public string LogoImage => "/resource/Mynalogo-circle.png";

        /// <summary>
        /// Starts empty; Activated may later set it to null when no calendar is signed in.
        /// </summary>
        private string _accountName = "";


        /// <summary>
        /// No command has a CanExecute predicate, so all of them stay enabled whatever the sign-in
        /// state.
        /// </summary>
        public AccountViewModel(MainWindowViewModel mainVM) {
            MainVM = mainVM;
            ReturnCommand = new RelayCommand(() => NavigateHome());
            OutlookLoginCommand = new RelayCommand(() => OutlookLogin());
            GoogleLoginCommand = new RelayCommand(() => GoogleLogin());
            ExchangeLoginCommand = new RelayCommand(() => ExchangeLogin());
            CalendarSignoutCommand = new RelayCommand(() => CalendarSignout());
            MynaSignInSignOutCommand = new RelayCommand(() => MynaSignInSignOut());
            MynaRegisterCommand = new RelayCommand(() => MynaRegister());
            NavigateCalendarCommand = new RelayCommand(() => NavigateCalendar());

            // Keyed by the provider constants, so the order of entries does not matter.
            ImageBin = new Dictionary<int, BitmapImage> {
                { GOOGLE_CALENDAR,   new BitmapImage(new Uri("/resource/Google400.png", UriKind.Relative)) },
                { EXCHANGE_CALENDAR, new BitmapImage(new Uri("/resource/Exchange400.png", UriKind.Relative)) },
                { OUTLOOKCALENDAR,   new BitmapImage(new Uri("/resource/Outlook400.png", UriKind.Relative)) },
            };
        }

        /// <summary>
        /// Only sends the message with no hint; whatever listens on the Messenger switches the
        /// page.
        /// </summary>
        private void NavigateHome() {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NavigateMessage>(new NavigateMessage("HomePage", null));
        }


        private void NavigateCalendar() {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NavigateMessage>(new NavigateMessage("Calendar", null));
        }


        /// <summary>
        /// Hidden rather than Collapsed, so the bar keeps its layout space while invisible.
        /// </summary>
        public Visibility WaitBarVisibility {
            get { return _awaitLogin ? Visibility.Visible : Visibility.Hidden; }
        }


        /// <summary>
        /// Raises only on a real change, so setting false twice raises once.
        /// </summary>
        private bool AwaitLogin {
            get => _awaitLogin;
            set {
                if(_awaitLogin != value) {
                    _awaitLogin = value;
                    RaisePropertyChanged("WaitBarVisibility");
                }
            }
        }


        /// <summary>
        /// async void: SignIn shows its own failures and does not throw, so the wait bar is always
        /// hidden again.
        /// </summary>
        private async void MynaSignInSignOut() {
            // One command toggles: it signs in when not authorised and signs out when authorised.
            if(!MynaSubAuthorised) {
                AwaitLogin = true;
                // The cast throws InvalidCastException if MainVM.TheView is not a MainWindow.
                await OAuth2.Instance().SignIn((MainWindow) MainVM.TheView);
                AwaitLogin = false;

            }
            else {
                // Sign-out is not awaited, so no wait bar is shown for it.
                OAuth2.Instance().SignOut();
            }

            // Refreshes every dependent binding after either branch.
            RPP();
        }


        /// <summary>
        /// Same sign-in as MynaSignInSignOut, but it never signs out.
        /// </summary>
        private async void MynaRegister() {
            // When already authorised this only refreshes the bindings.
            if(!MynaSubAuthorised) {
                AwaitLogin = true;
                await OAuth2.Instance().SignIn((MainWindow) MainVM.TheView);
                AwaitLogin = false;
            }

            RPP();
        }

        /// <summary>
        /// Asked again on every read, never cached, which is why RPP must raise the dependent
        /// properties.
        /// </summary>
        public bool SignedIn => DataSrc.IsLoggedIn();

        public Visibility SignedInVisibility {
            get { return SignedIn ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool NotSignedIn { get { return !SignedIn; } }
        public Visibility NotSignedInVisibility {
            get { return NotSignedIn ? Visibility.Visible : Visibility.Hidden; }
        }


        /// <summary>
        /// Disconnects the current provider, then refreshes so the signed-in and signed-out
        /// visibilities change.
        /// </summary>
        private void CalendarSignout() {
            MainVM.DataSource.Disconnect();
            RPP();
        }


        /// <summary>
        /// Raises all bindings whose value depends on sign-in state, for both calendar and
        /// subscription.
        /// </summary>
        private void RPP() {
            RaisePropertyChanged("SignedInVisibility");
            RaisePropertyChanged("NotSignedInVisibility");
            RaisePropertyChanged("DataProviderImage");
            RaisePropertyChanged("AccountName");
            RaisePropertyChanged("CalSourceStr");
            RaisePropertyChanged("WaitBarVisibility");

            RaisePropertyChanged("GoogleAvailable");
            RaisePropertyChanged("ExchangeAvailable");

            RaisePropertyChanged("MynaSubInfoText");
            RaisePropertyChanged("MynaSubscriberId");
            RaisePropertyChanged("MynaSubscriberIdVisible");
            RaisePropertyChanged("MynaSignInButtonText");
            RaisePropertyChanged("MynaRegisterVisible");
        }

        
        /// <summary>
        /// Connect runs before Login so DataSrc points at the chosen provider. Does nothing when
        /// already signed in.
        /// </summary>
        private async void GenericLogin(ICalendarDataSource.DataProvider dp) {
            // Checked before Connect, so it sees the previously connected provider: if Google is
            // signed in, the Outlook button skips the login and only runs RPP.
            if(!DataSrc.IsLoggedIn()) {
                try {
                    MainVM.DataSource.Connect(dp);
                    // The wait bar is shown only while the login call is awaited; the finally
                    // below hides it again, after an exception too.
                    AwaitLogin = true;
                    // Set through the property, which raises AccountName only when the name
                    // differs.
                    AccountName = await DataSrc.Login(false);

                    // An empty name means the login did not finish, so the page stays here.
                    if(!string.IsNullOrEmpty(AccountName))  // AccountName is populated
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NavigateMessage>(new NavigateMessage("Calendar", "REFRESH"));
                }
                catch(HttpRequestException e) {
                    // This catch must come before the general one; the inner exception's message
                    // is preferred when there is one.
                    MessageBox.Show($"{e.InnerException?.Message ?? e.Message}.\n\n Check your internet connection", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch(Exception e) {
                    MessageBox.Show($"An exception occurred during sign-in: {e.Message}", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally {
                    AwaitLogin = false;
                }
            }

            // Runs whether the login was skipped, succeeded or failed.
            RPP();
        }


        /// <summary>
        /// GenericLogin is async void, so these return at its first await and the command does not
        /// wait for the login.
        /// </summary>
        private void OutlookLogin() { GenericLogin(ICalendarDataSource.DataProvider.Outlook); }


        private void GoogleLogin() { GenericLogin(ICalendarDataSource.DataProvider.Google); }

        private void ExchangeLogin() { GenericLogin(ICalendarDataSource.DataProvider.Exchange); }

        /// <summary>
        /// Both ask the static DataSourceWrapper on each read; there is no Outlook counterpart
        /// here.
        /// </summary>
        public Visibility GoogleAvailable => DataSourceWrapper.DataSourceAvailable(ICalendarDataSource.DataProvider.Google) ? Visibility.Visible : Visibility.Hidden;

        public Visibility ExchangeAvailable => DataSourceWrapper.DataSourceAvailable(ICalendarDataSource.DataProvider.Exchange) ? Visibility.Visible : Visibility.Hidden;


        public string AccountName { 
            get => _accountName;
            set {
                if (_accountName != value) {
                    _accountName = value;
                    RaisePropertyChanged("AccountName");
                }
            }
        }

        /// <summary>
        /// Like the other DataSrc readers, this needs a non-null DataSource.
        /// </summary>
        public string CalSourceStr => $"Signed-in to {DataSrc.Calendar}";

        public string LoginContent => DataSrc.IsLoggedIn() ? "Logout" : "Login";


        /// <summary>
        /// The state is the hint from the navigation message. The account name is reloaded from
        /// DataSrc on every activation.
        /// </summary>
        public async void Activated(object state) {
            AccountName = SignedIn ? DataSrc.AccountName() : null;

            // On app start a signed-in user goes straight home; otherwise a login is tried with
            // the true argument, and on success the calendar page is opened.
            if(state != null && state.ToString() == "ONAPPSTART") {
                // Goes through ReturnCommand, which sends the HomePage message.
                if(DataSrc.IsLoggedIn()) ReturnCommand.Execute(null);
                else {
                    try {
                        // Unlike GenericLogin, this path does not call Connect, shows no wait bar
                        // and does not store the returned name in AccountName.
                        if(!string.IsNullOrEmpty(await DataSrc.Login(true)))  // AccountName is populated
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NavigateMessage>(new NavigateMessage("Calendar", "REFRESH"));
                    }
                    catch(HttpRequestException e) {
                        MessageBox.Show($"{e.InnerException?.Message ?? e.Message}.\n\n Check your internet connection", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch(Exception e) {
                        MessageBox.Show($"An exception occurred during sign-in: {e.Message}", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }
            }

            // Refreshes all bindings on every activation, not only on app start.
            RPP();
        }


        /*********************************************************
         * MYNA SUBSCRIPTION PROPERTIES 
         */
        private bool MynaSubAuthorised => OAuth2.Instance().IsAuthorised;

        /// <summary>
        /// The register button disappears once the subscription is authorised.
        /// </summary>
        public Visibility MynaRegisterVisible => MynaSubAuthorised ? Visibility.Hidden : Visibility.Visible;

        public string MynaSignInButtonText => MynaSubAuthorised ? "Sign-out" : "Sign-in";

        public string MynaSubInfoText => MynaSubAuthorised ? "Subscription validated" : "Sign-in to validate your subscription";

        /// <summary>
        /// Read even when not authorised, so SubscriberToken must not be null then.
        /// </summary>
        public string MynaSubscriberId => OAuth2.Instance().SubscriberToken.SubscriberId;

        public Visibility MynaSubscriberIdVisible => MynaSubAuthorised ? Visibility.Visible : Visibility.Hidden;

        /*
         * MYNA SUBSCRIPTION PROPERTIES
         *********************************************************/
    }
}
