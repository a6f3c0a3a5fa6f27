using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace vellefen
{
    /// <summary>
    /// Manages the tutorial walkthrough state and step navigation
    /// </summary>
    public class TutorialManager
    {
        /// <summary>
        /// Represents a single step in the tutorial
        /// </summary>
        public class TutorialStep
        {
            /// <summary>
            /// Matched against FrameworkElement.Name by searching the visual tree. If no element
            /// has this name, the step is skipped silently.
            /// </summary>
            public required string TargetControlName { get; init; }
            public required string Message { get; init; }
            public TutorialAdorner.ArrowDirection ArrowDirection { get; init; } = TutorialAdorner.ArrowDirection.Down;
            public bool ShowNextButton { get; init; } = true;
            public bool ShowSkipButton { get; init; } = true;
            /// <summary>
            /// Runs before the target control is looked up, so it can change the window first, for
            /// example to make the target exist.
            /// </summary>
            public Action<Window>? OnShow { get; init; } // Optional action to execute when step shows
            /// <summary>
            /// Evaluated before OnShow. When it returns false, OnShow is not run and the step is
            /// skipped.
            /// </summary>
            public Func<Window, bool>? CanShow { get; init; } // Optional condition to check if step should show
        }

        private readonly Window _window;
        private readonly List<TutorialStep> _steps;
        /// <summary>
        /// Index into _steps. Reaching or passing Count means the tour has finished.
        /// </summary>
        private int _currentStepIndex;
        private TutorialAdorner? _currentAdorner;
        /// <summary>
        /// Remembered from the last shown step, so that HideCurrentAdorner removes the adorner from
        /// the same layer it was added to.
        /// </summary>
        private AdornerLayer? _adornerLayer;
        private bool _tourActive;

        /// <summary>
        /// Gets whether the tutorial tour is currently active
        /// </summary>
        public bool IsTourActive => _tourActive;

        /// <summary>
        /// Creates a new tutorial manager
        /// </summary>
        /// <param name="window">The window containing the controls to highlight</param>
        public TutorialManager(Window window)
        {
            _window = window;
            _steps = new List<TutorialStep>();
            _currentStepIndex = 0;
        }

        /// <summary>
        /// Adds a tutorial step
        /// </summary>
        public void AddStep(TutorialStep step)
        {
            _steps.Add(step);
        }

        /// <summary>
        /// Adds multiple tutorial steps
        /// </summary>
        public void AddSteps(IEnumerable<TutorialStep> steps)
        {
            _steps.AddRange(steps);
        }

        /// <summary>
        /// Starts the tutorial tour from the beginning
        /// </summary>
        public void StartTour()
        {
            // Repeated starts are ignored while a tour runs, and an empty step list never
            // activates.
            if (_tourActive || _steps.Count == 0) return;

            _tourActive = true;
            _currentStepIndex = 0;
            ShowCurrentStep();
        }

        /// <summary>
        /// Stops the tutorial tour
        /// </summary>
        public void StopTour()
        {
            // Clearing the flag before hiding makes any later step display stop at
            // ShowCurrentStep's first check.
            _tourActive = false;
            HideCurrentAdorner();
        }

        /// <summary>
        /// Shows the current step in the tutorial
        /// </summary>
        private void ShowCurrentStep()
        {
            // This is the single exit of the tour. It runs both past the last step and when the
            // tour was stopped.
            if (!_tourActive || _currentStepIndex >= _steps.Count)
            {
                // Tour completed
                CompleteTour();
                return;
            }

            // The index is already known to be below Count at this point.
            var step = _steps[_currentStepIndex];

            // Check if this step should be shown
            if (step.CanShow != null && !step.CanShow(_window))
            {
                // Skip this step
                _currentStepIndex++;
                // Skipping recurses once per skipped step. The recursion depth is bounded by the
                // number of steps.
                ShowCurrentStep();
                return;
            }

            // Execute optional callback
            step.OnShow?.Invoke(_window);

            // Find the target control
            var targetControl = FindControl(_window, step.TargetControlName);
            // A missing control does not end the tour; the walk moves on to the next step.
            if (targetControl == null)
            {
                // Control not found, skip to next step
                _currentStepIndex++;
                ShowCurrentStep();
                return;
            }

            // If it's a FrameworkElement, make sure it's visible and loaded
            if (targetControl is FrameworkElement fe)
            {
                // The adorner is deferred until the control's Loaded event fires. The handler
                // removes itself on its first run.
                if (!fe.IsLoaded)
                {
                    // Wait for control to load
                    int stepIndex = _currentStepIndex;
                    RoutedEventHandler? onLoaded = null;
                    onLoaded = (s, e) =>
                    {
                        fe.Loaded -= onLoaded;
                        if (_tourActive && _currentStepIndex == stepIndex)
                            ShowAdornerForControl(targetControl, step);
                    };
                    fe.Loaded += onLoaded;
                    return;
                }
            }

            ShowAdornerForControl(targetControl, step);
        }

        /// <summary>
        /// Shows the adorner for a specific control
        /// </summary>
        private void ShowAdornerForControl(UIElement targetControl, TutorialStep step)
        {
            // Only one callout is visible at a time. The previous one is removed before the next
            // is built.
            HideCurrentAdorner();

            // Bring element into view if in a ScrollViewer
            BringIntoView(targetControl, step.ArrowDirection);

            // Get the adorner layer for the target control
            _adornerLayer = AdornerLayer.GetAdornerLayer(targetControl);
            // Without an adorner layer, for example when the control has no AdornerDecorator above
            // it, the step shows nothing and the tour waits without advancing.
            if (_adornerLayer == null) return;

            // Create and add the adorner
            _currentAdorner = new TutorialAdorner(
                targetControl,
                step.Message,
                step.ArrowDirection,
                step.ShowNextButton,
                step.ShowSkipButton
            );

            // Each adorner is new, so these handlers never accumulate on an old instance.
            _currentAdorner.NextClicked += (s, e) => ShowNextStep();
            _currentAdorner.SkipClicked += (s, e) => StopTour();

            _adornerLayer.Add(_currentAdorner);
            // Runs after the adorner is added to the layer.
            _currentAdorner.StartPulseAnimation();
        }

        /// <summary>
        /// Advances to the next step
        /// </summary>
        private void ShowNextStep()
        {
            _currentStepIndex++;
            ShowCurrentStep();
        }

        /// <summary>
        /// Hides the current adorner
        /// </summary>
        private void HideCurrentAdorner()
        {
            // Both must be set. After the first shown step the layer stays non-null, so this check
            // depends only on the adorner.
            if (_currentAdorner != null && _adornerLayer != null)
            {
                _currentAdorner.StopPulseAnimation();
                _adornerLayer.Remove(_currentAdorner);
                _currentAdorner = null;
            }
        }

        /// <summary>
        /// Completes the tour
        /// </summary>
        private void CompleteTour()
        {
            _tourActive = false;
            HideCurrentAdorner();
        }

        /// <summary>
        /// Finds a control by name in the visual tree
        /// </summary>
        private static UIElement? FindControl(DependencyObject parent, string controlName)
        {
            // The check is depth-first and preorder, so the first element with the name wins,
            // including the starting element itself.
            if (parent is FrameworkElement fe && fe.Name == controlName)
            {
                return fe;
            }

            // Only the visual tree is searched. Controls not yet realised, such as items in closed
            // menus or unselected tabs, are not found.
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var result = FindControl(child, controlName);
                if (result != null) return result;
            }

            return null;
        }

        /// <summary>
        /// Brings the element into view by scrolling its parent if necessary
        /// </summary>
        private static void BringIntoView(UIElement element, TutorialAdorner.ArrowDirection arrowDirection)
        {
            if (element is FrameworkElement fe)
            {
                // A Down arrow puts the callout above the target, so the scroll must also reveal
                // the space above the element.
                if (arrowDirection == TutorialAdorner.ArrowDirection.Down)
                {
                    // Callout sits above the element: scroll so that extra space above it is visible
                    // by creating a virtual element that includes padding above
                    var paddedRect = new Rect(
                        0,
                        -200, // 200px above the element for callout space
                        fe.ActualWidth,
                        fe.ActualHeight + 200 // Include 200px above
                    );
                    fe.BringIntoView(paddedRect);
                }
                else
                {
                    fe.BringIntoView();
                }
            }
        }

        /// <summary>
        /// Creates a tutorial tour for the main window
        /// </summary>
        public static TutorialManager CreateMainWindowTour(Window mainWindow, bool hasLicense)
        {
            var manager = new TutorialManager(mainWindow);

            // An unlicensed user gets a single step whose only control is Skip. Without a Next
            // button the step never advances by itself.
            if (!hasLicense)
            {
                // Before license: Guide user to About menu to get license
                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "AboutMenuItem",
                    Message = "Welcome to FastTrack AI! First, let's get you a license. Click on 'About' to activate a trial or purchased license.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Right,
                    ShowNextButton = false,
                    ShowSkipButton = true
                });
            }
            else
            {
                // After license: Show regular tour steps
                AddLicensedUserSteps(manager);
            }

            return manager;
        }

        /// <summary>
        /// Adds the steps for licensed users (after license activated)
        /// </summary>
        public static void AddLicensedUserSteps(TutorialManager manager)
        {
                // Steps appear in the order added. Any step whose control is absent from the
                // visual tree is skipped at show time.
                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "AssayTypeComboBox",
                    Message = "Choose your assay type here. Different assays have specialized analysis algorithms.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Up
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "TimeLapseTypeComboBox",
                    Message = "Select whether you're analyzing time-lapse images or a single time point.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Up
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "FrameCaptureTimeTextBox",
                    Message = "Enter the time interval between frames for time-lapse analysis.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Up
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "ResolutionTextBox",
                    Message = "Set your microscope's resolution to get accurate measurements in microns.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Up
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "SingleWellRadioButton",
                    Message = "Specify whether you're analyzing a single well or multiple wells.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Right
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "FolderOfImagesRadioButton",
                    Message = "Choose your input type: a folder of images, a movie file, or a single image.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Right
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "SelectFolderButton",
                    Message = "Click here to select the folder containing your input images.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Down
                });

                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "SelectOutputFolderButton",
                    Message = "Select where you want to save your analysis results and reports.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Down
                });

                // This step offers Next without Skip, so the user can only move forward from here.
                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "StartAnalyzingButton",
                    Message = "Once you've configured everything, click here to start the analysis!",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Down,
                    ShowNextButton = true,
                    ShowSkipButton = false
                });

                // This last step has no Next button, so Skip Tour is the only way to close it.
                manager.AddStep(new TutorialStep
                {
                    TargetControlName = "MainGridSplitter",
                    Message = "Pro tip: You can drag this vertical bar to resize the questions panel and the results panel to your preference.",
                    ArrowDirection = TutorialAdorner.ArrowDirection.Left,
                    ShowNextButton = false,
                    ShowSkipButton = true
                });
        }

        /// <summary>
        /// Creates a tutorial tour for when the full report is ready
        /// </summary>
        public static TutorialManager CreateReportReadyTour(Window mainWindow)
        {
            var manager = new TutorialManager(mainWindow);

            // A single-step tour that can be closed only through Skip Tour.
            manager.AddStep(new TutorialStep
            {
                TargetControlName = "OpenReportButton",
                Message = "Your report is ready! Click the green 'Open' button to view your analysis results.",
                ArrowDirection = TutorialAdorner.ArrowDirection.Up,
                ShowNextButton = false,
                ShowSkipButton = true
            });

            return manager;
        }
    }
}
