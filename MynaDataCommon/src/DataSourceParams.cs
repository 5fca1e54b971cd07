using System;

namespace MynaDataCommon
{
    /// <summary>
    /// Base settings handed to an ICalendarDataSource constructor. Each subclass fixes Provider so
    /// the caller can pick the matching data source.
    /// </summary>
    public abstract class DataSourceParams
    {
        public abstract ICalendarDataSource.DataProvider Provider { get; } 

        /// <summary>
        /// Copied into the data source's protected fields by its constructor, so set these before
        /// constructing it.
        /// </summary>
        public log4net.ILog Logger { get; set; } = null;
        public String AppDataPath { get; set; } = null;
        public ICalendar Cal { get; set; } = null;
        public string WelcomeHTMLPath { get; set; } = null;
    }

    public sealed class GoogleDataSourceParams : DataSourceParams
    {
        public override ICalendarDataSource.DataProvider Provider => ICalendarDataSource.DataProvider.Google;
    }

    public sealed class ExchangeDataSourceParams : DataSourceParams
    {
        public override ICalendarDataSource.DataProvider Provider => ICalendarDataSource.DataProvider.Exchange;
    }

    public sealed class GraphDataSourceParams : DataSourceParams
    {
        /// <summary>
        /// clientId defaults to null, which leaves ClientId unset.
        /// </summary>
        public GraphDataSourceParams(bool scopesex, string clientId=null)
        {
            ScopesEx = scopesex;
            ClientId = clientId;
        }
        /// <summary>
        /// Graph settings report the Outlook provider; there is no separate Graph value in
        /// DataProvider.
        /// </summary>
        public override ICalendarDataSource.DataProvider Provider => ICalendarDataSource.DataProvider.Outlook;

        /// <summary>
        /// whether to request the additional calendar OnlineMeetingScope permission for teams
        /// </summary>
        public bool ScopesEx { get; set; } = false;

        /// <summary>
        /// app guid/name registered with azure AD.  Only needed when a central repository is used to store
        /// the welcome.html.
        /// </summary>
        public string ClientId { get; set; } = null;

    }

    /// <summary>
    /// Settings for the Null provider, which uses the base defaults with no provider-specific
    /// options.
    /// </summary>
    public sealed class NullDataSourceParams : DataSourceParams
    {
        public override ICalendarDataSource.DataProvider Provider => ICalendarDataSource.DataProvider.Null;
    }

}
