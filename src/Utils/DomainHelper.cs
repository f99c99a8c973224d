/*
 * Checks whether a URL answers an HTTP GET with 200 or 302 within three seconds, without following
 * redirects.
 */
using System;
using System.Net;

namespace RfidStation.Utils
{
    internal static class DomainHelper
    {
        public static bool  IsDomainConnected(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return false;
            try
            {
                // A malformed URI, a timeout, or a status that makes GetResponse throw, such as
                // 404 or 500, gives false through the catch.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(domain);
                webRequest.AllowAutoRedirect = false;
                webRequest.Timeout = 3000;
                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Found)
                {
                    response.Close();
                    return true;
                }
                response.Close();
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
