/*
 * Builds absolute API URL strings for the server's endpoints. Each public method forms a relative
 * path, sometimes with identifiers interpolated into it, and hands it to CreateUri. CreateUri
 * prefixes "/api/", resolves the result through the injected UrlHelper and appends a query
 * template. Methods that take query values then replace the template's {name} placeholders with
 * those values, so each placeholder name must match a parameter name passed to CreateUri.
 */
using System.Linq;
using System.Xml;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links
{
    public class Uris : IUris
    {
        /// <summary>
        /// Every URL built here goes through this helper's GetAbsoluteUrl.
        /// </summary>
        private readonly UrlHelper _urlHelper;

        public Uris(UrlHelper urlHelper)
        {
            _urlHelper = urlHelper;
        }

        public string Home()
        {
            // The empty path still becomes "/api/" before it is resolved, so this is the API root,
            // not the site root.
            return CreateUri("");
        }

        public string Timelines()
        {
            return CreateUri("timelines");

        }

        public string Token()
        {
            return CreateUri("token");
        }

        public string Environments()
        {
            return CreateUri("environments");
        }

        public string Environment(string environmentId)
        {
            return CreateUri($"environments/{environmentId}");
        }

        public string Screenshots()
        {
            return CreateUri("screenshots");
        }

        public string ScreenshotsEnvironment(string environmentId)
        {
            return CreateUri($"screenshots/{environmentId}");
        }
        
        public string ScreenshotsByQuery(string environmentId)
        {
            return CreateUri($"screenshots/{environmentId}/byquery");
        }

        public string ListScreenshots(string environmentId)
        {
            return CreateUri($"screenshots/{environmentId}/list");
        }

        public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp)
        {
            // CreateUri yields
            // ".../screenshots/{id}/list?updatedAfterTimestamp={updatedAfterTimestamp}", and
            // Replace then inserts the caller's string exactly as given.
            return CreateUri($"screenshots/{environmentId}/list", "updatedAfterTimestamp")
                .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);
        }

        public string Screenshot(string environmentId, string fileName)
        {
            return CreateUri($"screenshots/{environmentId}/{fileName}");
        }

        public string GenerateScreenshotThumbnails(string environmentId)
        {
            return CreateUri($"screenshots/{environmentId}/generateThumbnails");
        }

        public string Timeline(string timelineKey)
        {
            return CreateUri($"timelines/{timelineKey}");
        }

        public string TimelineChanges(string timelineKey)
        {
            return CreateUri($"timelines/{timelineKey}/changes");
        }

        public string TimelineActivities(string timelineKey)
        {
            return CreateUri($"timelines/{timelineKey}/activities");
        }

        public string TimelineActivityUpdates(string timelineKey)
        {
            return CreateUri($"timelines/{timelineKey}/activityupdates");
        }

        public string TimelineUpdatedActivities(
            string timelineKey, 
            DateTime fromTime, 
            DateTime toTime, 
            RandomSequence updatedAfterTimestamp)
        {
            // A null timestamp leaves updatedAfterTimestamp out of the query entirely, instead of
            // sending it with an empty value.
            string uri = updatedAfterTimestamp == null
                ? CreateUri($"timelines/{timelineKey}/activities", "fromTime", "toTime")
                : CreateUri(
                    $"timelines/{timelineKey}/activities",
                    "fromTime",
                    "toTime",
                    "updatedAfterTimestamp");

            // XmlConvert writes the dates without time-zone information. When the timestamp is
            // null there is no {updatedAfterTimestamp} placeholder, so the last Replace with an
            // empty string changes nothing.
            return uri
                .Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
                .Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
                .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
        }

        public string TimelineProperties(string timelineKey)
        {
            return CreateUri($"timelines/{timelineKey}/properties");
        }

        public string TagCombinationList()
        {
            return CreateUri("tagcombinationlist");
        }

        public string ClientState()
        {
            return CreateUri("clientState");
        }

        public string ClientSettings()
        {
            return CreateUri("clientSettings");
        }

        public string AvailableTagcombinationList()
        {
            return CreateUri("availabletagcombinationlist");
        }
        
        private string CreateUri(string path, params string[] parameters)
        {
            // Example: the path "timelines/k/changes" with no parameters resolves
            // "/api/timelines/k/changes", and nothing is appended.
            return _urlHelper.GetAbsoluteUrl("/api/" + path) + CreateParameters(parameters);
        }

        private static string CreateParameters(string[] parameters)
        {
            // A null or empty array produces no query string. For ["fromTime","toTime"] the result
            // is "?fromTime={fromTime}&toTime={toTime}", because the tripled braces in the
            // interpolation emit literal braces around each name.
            return parameters is not null and not [] 
                ? "?" + string.Join("&", parameters.Select(parameter => $"{parameter}={{{parameter}}}").ToArray()) 
                : string.Empty;
        }
    }
}
