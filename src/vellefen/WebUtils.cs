using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace vellefen
{
    public class WebUtils
    {
        #region Public Members

        /// <summary>
        /// This dictionary contains all job states to be used to update
        /// the frontend webpage.
        /// </summary>
        public static readonly Dictionary<JOB_STATE, string> JobStateDictionary = new Dictionary<JOB_STATE, string> { { JOB_STATE.NEW, "new" }, { JOB_STATE.SCHEDULED, "scheduled" }, { JOB_STATE.PROCESSING, "processing" }, { JOB_STATE.FINISHED, "finished" } };

        /// <summary>
        /// Keys have no leading dot, so ".png" finds nothing and returns "". ToLower uses the
        /// current culture, and a null extension throws.
        /// </summary>
        public static string MimeContentTypeByFileExtension(string extension)
        {
            if (!MimeContentTypeDictionary.ContainsKey(extension.ToLower()))
            {
                return "";
            }

            var mimes = MimeContentTypeDictionary[extension.ToLower()];
            // When an extension maps to several types, the first one in its list is the preferred
            // one returned.
            if (mimes.Count > 0)
                return mimes[0];

            return string.Empty;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Keys are scanned in dictionary order, so for a
        /// type shared by several extensions (image/jpeg, image/tiff) whichever key is met first
        /// wins.
        /// </summary>
        public static string FileExtensionByMimeContentType(string contentType)
        {
            foreach (var extension in MimeContentTypeDictionary.Keys)
            {
                // Find returns null when nothing matches, so the null-or-empty test means "no
                // match".
                if (!String.IsNullOrEmpty(MimeContentTypeDictionary[extension].Find(delegate (string v) { return v.Equals(contentType); })))
                {
                    return extension;
                }
            }

            return "";
        }

        #endregion Public Members

        #region WebService ENUMS/Classes

        /// <summary>
        /// This list Enumerates the different type of ACAS content that is acceptable
        /// as a resource to upload to the backend DataServices
        /// </summary>
        public enum ACAS_CONTENT_TYPE
        {
            UNKNOWN,
            RAW_VIDEO,
            TRACKING_DATA,
            REPORT_METRICS,
            REPORT_DEFINITION,
            GENERATED_REPORT,
            TRACKING_VIDEO,
            METADATA,
            IMAGE,
            RAW_VIDEO_AS_URI,
            INPUT_IMAGE,
            OUTPUT_IMAGE,
            /// <summary>
            /// These two path-based kinds have fixed numbers, kept separate from the implicit run
            /// above.
            /// </summary>
            PATH_CELL_TRACKING_VIDEO = 100,
            PATH_CELL_TRACKING_VIDEO_POSTER = 101
        }

        /// <summary>
        /// This is an enumerator the states associated with an experiment to be scheduled
        /// </summary>
        public enum EXPERIMENT_STATE
        {
            PENDING = 1,
            STARTED = 2,
            CANCELLED = 3,
            STOPPED = 4
        }

        /// <summary>
        /// This list enumerates the jobs states that are reported by the ACAS backend DataService
        /// </summary>
        public enum JOB_STATE
        {
            NEW = 0,
            SCHEDULED = 1,
            PROCESSING = 2,
            FINISHED = 3,
        }

        public enum JOB_TYPE
        {
            REPORT_JOB = 0,
            TRACKING_JOB = 1,
            AGENT_JOB = 2
        }

        #endregion WebService ENUMS/Classes

        #region WebService Constants

        /// <summary>
        /// This dictionary contains file extension associated to an Mime content type
        /// extension to MIME:
        ///     https://www.iana.org/assignments/media-types/media-types.xhtml
        ///     https://developer.mozilla.org/en-US/docs/Web/HTTP/Basics_of_HTTP/MIME_types/Common_types
        ///     https://www.sitepoint.com/mime-types-complete-list/
        /// </summary>
        private static readonly Dictionary<string, List<string>> MimeContentTypeDictionary = new Dictionary<string, List<string>> {
            { "uri", new List<string>(){ "video/uri" } },
            { "wmv", new List<string>(){ "video/x-ms-wmv" } },
            { "czi", new List<string>(){ "video/czi" } },
            {"webm", new List<string>(){"video/webm"} },
            {"m16", new List<string>(){"video/m16"} }, // For cellcyte encoded 16bit single channel tiff
            {"mkv", new List<string>(){"video/mkv"} },
            {"mov", new List<string>(){"video/mov"} },
            {"avi", new List<string>(){"video/avi"} },
            {"mp4", new List<string>(){"video/mp4"} },
            {"png", new List<string>(){"image/png"} },
            {"jpg", new List<string>(){"image/jpeg"} },
            {"gif", new List<string>(){"image/gif"} },
            {"jpeg", new List<string>(){"image/jpeg"} },
            {"tif", new List<string>(){"image/tiff"} },
            {"tiff", new List<string>(){"image/tiff"} },
            {"bmp", new List<string>(){"image/bmp"} },
            {"zip", new List<string>(){"application/x-zip-compressed", "application/zip"} },
            {"csv", new List<string>(){"text/csv"} },
            {"txt", new List<string>(){"text/txt"} },
            {"xml", new List<string>(){"application/xml"} }
        };

        #endregion WebService Constants
    }
}
