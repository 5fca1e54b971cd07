namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Asks the main window to show the page with this ViewName; State is handed to its
    /// IView.Activated.
    /// </summary>
    class NavigateMessage
    {
        public NavigateMessage(string viewName, object state = null)
        {
            ViewName = viewName;
            State = state;
        }

        public string ViewName { get; private set; }
        public object State { get; private set; }
    }

    /// <summary>
    /// Sent once when the main window closes.
    /// </summary>
    class ShuttingDownMessage
    {
    }

    /// <summary>
    /// A page of the main window, told each time it is shown.
    /// </summary>
    interface IView
    {
        void Activated(object state);
    }

    public delegate void StateChange();
}
