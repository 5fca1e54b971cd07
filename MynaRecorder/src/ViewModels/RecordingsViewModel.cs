namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Held by CalendarViewModel; it has no members of its own yet.
    /// </summary>
    class RecordingsViewModel
    {
    }
}
