/*
 * Callback delegates for config, cache, banner and rating updates, plus a main or second database
 * selector.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace RfidStation.Utils
{
    public delegate void UpdateConfigCallback(List<Config> cfg);
    public delegate void UpdateCashCallback(Dictionary<string, string> cfg);
    public delegate void UpdateBannerInfoCallback(List<Banner> data);
}

namespace RfidStation
{
    public delegate void BookRatingLoadedHandle(string bookID, double rating);
    public delegate void CacheUpdatedHandler();

    public enum DbType
    {
        DbMain = 0,
        DbSecond
    }
}
