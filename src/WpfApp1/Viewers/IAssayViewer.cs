using System;
using vellefen;

namespace WpfApp1.Viewers
{
    /// <summary>
    /// Viewer that a specific assay type can contribute to the user interface.
    /// </summary>
    public interface IAssayViewer
    {
        /// <summary>
        /// Assay types this viewer is designed for.
        /// </summary>
        AssayType[] SupportedAssayTypes { get; }

        /// <summary>Wire up the viewer to its controls.</summary>
        void Initialize();

        /// <summary>Clear any per-experiment state.</summary>
        void Clear();

        /// <summary>
        /// True if this viewer is a reasonable match for the supplied assay type.
        /// </summary>
        bool IsCompatibleWith(AssayType assayType);

        /// <summary>Fired when the viewer is detached.</summary>
        event EventHandler? ViewerDetached;
    }
}
