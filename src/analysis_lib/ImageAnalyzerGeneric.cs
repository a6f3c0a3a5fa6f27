/*
 * Base class for image analysers that holds a settings object, which can never be null, and raises
 * completion and status events. Subclasses report through the protected On… methods, which do
 * nothing when no handler is attached.
 */
using System;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace vellefen
{
    public class ImageAnalyzerGeneric
    {
        protected ImageAnalyzerSettings _settings;

        public event AnalysisCompleteDelegate AnalysisComplete;
        public event StatusUpdateDelegate StatusUpdate;

        protected void OnAnalysisComplete(string result)
        {
            AnalysisComplete?.Invoke(result);
        }

        protected void OnStatusUpdate(string status, string imagePath)
        {
            // An empty or whitespace path reaches handlers as null, so they need test only for
            // null.
            StatusUpdate?.Invoke(status, string.IsNullOrWhiteSpace(imagePath) ? null : imagePath);
        }

        public delegate void AnalysisCompleteDelegate(string result);
        public delegate void StatusUpdateDelegate(string status, string imagePath);

        /// <summary>
        /// A null settings object is rejected here, and also by the Settings setter below, so
        /// _settings is never null after construction.
        /// </summary>
        public ImageAnalyzerGeneric(ImageAnalyzerSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings), "Settings cannot be null.");
            }
            _settings = settings;
        }

        public ImageAnalyzerSettings Settings
        {
            get { return _settings; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value), "Settings cannot be null.");
                }
                _settings = value;
            }
        }
    }
}
