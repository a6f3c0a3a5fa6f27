using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace vellefen
{
    /// <summary>
    /// Custom Adorner with rounded callout box and arrow for tutorial walkthrough
    /// </summary>
    public class TutorialAdorner : Adorner
    {
        /// <summary>
        /// The callout is a visual child of this adorner rather than of the logical tree, so its
        /// layout runs only through the measure, arrange and child overrides below.
        /// </summary>
        private readonly Border _calloutBorder;
        private readonly TextBlock _messageText;
        private readonly Button _nextButton;
        private readonly Button _skipButton;
        private readonly Polygon _arrow;
        private readonly StackPanel _contentPanel;

        /// <summary>
        /// Raised from the Next button's click handler. A step built without a Next button never
        /// raises it.
        /// </summary>
        public event EventHandler? NextClicked;
        /// <summary>
        /// Raised from the Skip Tour button. The manager stops the whole tour in response, not just
        /// the current step.
        /// </summary>
        public event EventHandler? SkipClicked;

        public enum ArrowDirection
        {
            Up,
            Down,
            Left,
            Right
        }

        /// <summary>
        /// Set once in the constructor. The arrow shape and the callout placement both read it, so
        /// they must stay in step.
        /// </summary>
        private ArrowDirection _arrowDirection;
        private readonly System.Windows.Media.Animation.DoubleAnimation _pulseAnimation;

        /// <summary>
        /// The adorner draws the callout beside adornedElement and positions it in adornedElement's
        /// coordinates. The button flags decide whether each button is created; an omitted button
        /// is never added to the panel.
        /// </summary>
        public TutorialAdorner(UIElement adornedElement, string message,
                              ArrowDirection arrowDirection = ArrowDirection.Down,
                              bool showNextButton = true, bool showSkipButton = true)
            : base(adornedElement)
        {
            // Must be assigned before UpdateArrowPoints runs further down, which switches on this
            // value.
            _arrowDirection = arrowDirection;

            // Create the callout border with rounded corners
            _calloutBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(240, 0x29, 0x80, 0xB9)), // Blue with transparency
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                MaxWidth = 300,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 315,
                    ShadowDepth = 5,
                    Opacity = 0.5,
                    BlurRadius = 10
                }
            };

            // Create content panel
            _contentPanel = new StackPanel();

            // Message text
            _messageText = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The message sits first in the panel, with a 10px bottom margin that separates it
            // from the button row added after it.
            _contentPanel.Children.Add(_messageText);

            // Buttons panel
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Skip button
            if (showSkipButton)
            {
                // Created only when requested. When the flag is false this field stays null, so
                // code outside this block must not assume it exists.
                _skipButton = new Button
                {
                    Content = "Skip Tour",
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 10, 0),
                    Background = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                    BorderBrush = Brushes.White,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // The handler forwards the click as this adorner's own event, so subscribers never
                // see the Button itself.
                _skipButton.Click += (s, e) => SkipClicked?.Invoke(this, EventArgs.Empty);
                buttonPanel.Children.Add(_skipButton);
            }

            // Next button
            if (showNextButton)
            {
                // Like the skip button, this field stays null when showNextButton is false.
                _nextButton = new Button
                {
                    Content = "Next",
                    Padding = new Thickness(15, 5, 15, 5),
                    Background = new SolidColorBrush(Color.FromArgb(255, 0x2E, 0xCC, 0x71)), // Green
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                _nextButton.Click += (s, e) => NextClicked?.Invoke(this, EventArgs.Empty);
                buttonPanel.Children.Add(_nextButton);
            }

            // The button row is added after the message, so the buttons always render below the
            // text.
            _contentPanel.Children.Add(buttonPanel);
            _calloutBorder.Child = _contentPanel;

            // Create arrow
            _arrow = new Polygon
            {
                Fill = _calloutBorder.Background,
                Stroke = Brushes.White,
                StrokeThickness = 2
            };

            // The arrow's points are fixed at construction. Changing the direction later would
            // also need this call to run again.
            UpdateArrowPoints();

            // Create pulse animation for the highlight
            _pulseAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.3,
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };

            // Add visual children
            AddVisualChild(_calloutBorder);
            // The order of these two calls matches the indices in GetVisualChild: the callout is 0
            // and the arrow is 1.
            AddVisualChild(_arrow);

            // Make it hit test visible
            IsHitTestVisible = true;
        }

        /// <summary>
        /// Updates the arrow points based on the arrow direction
        /// </summary>
        private void UpdateArrowPoints()
        {
            // Clearing first lets this method run more than once without stacking a second
            // triangle onto the first.
            _arrow.Points.Clear();

            // Each shape fits a 30x15 or 15x30 box with its tip on the side facing the element.
            // Arrange places that box using the 15px half-width offsets used in ArrangeOverride.
            switch (_arrowDirection)
            {
                case ArrowDirection.Down:
                    // Arrow pointing down
                    _arrow.Points.Add(new Point(0, 0));
                    _arrow.Points.Add(new Point(15, 15));
                    _arrow.Points.Add(new Point(30, 0));
                    break;

                case ArrowDirection.Up:
                    // Arrow pointing up
                    _arrow.Points.Add(new Point(0, 15));
                    _arrow.Points.Add(new Point(15, 0));
                    _arrow.Points.Add(new Point(30, 15));
                    break;

                case ArrowDirection.Left:
                    // Arrow pointing left
                    _arrow.Points.Add(new Point(15, 0));
                    _arrow.Points.Add(new Point(0, 15));
                    _arrow.Points.Add(new Point(15, 30));
                    break;

                case ArrowDirection.Right:
                    // Arrow pointing right
                    _arrow.Points.Add(new Point(0, 0));
                    _arrow.Points.Add(new Point(15, 15));
                    _arrow.Points.Add(new Point(0, 30));
                    break;
            }
        }

        /// <summary>
        /// Must equal the number of AddVisualChild calls in the constructor and the indices
        /// GetVisualChild accepts.
        /// </summary>
        protected override int VisualChildrenCount => 2;

        protected override Visual GetVisualChild(int index)
        {
            if (index == 0) return _calloutBorder;
            if (index == 1) return _arrow;
            // WPF asks only for indices below VisualChildrenCount, so any other index is an error.
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Measuring with the full constraint lets the callout take its natural size, capped by
            // its MaxWidth of 300. ArrangeOverride reads the resulting DesiredSize.
            _calloutBorder.Measure(constraint);
            _arrow.Measure(constraint);
            // Returning zero keeps the adorner from affecting the adorned element's layout. The
            // children are still arranged at their own sizes.
            return new Size(0, 0); // Adorners don't take up space in the parent
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Get the adorned element's bounds
            var adornedRect = new Rect(AdornedElement.RenderSize);
            // Valid only because MeasureOverride has already run in this layout pass.
            var calloutSize = _calloutBorder.DesiredSize;

            Point calloutPosition;
            Point arrowPosition;

            // Get the window and its dimensions
            var window = Window.GetWindow(AdornedElement);
            // When the element has no window yet, an assumed width of 1920 stands in for the
            // window width in the edge checks.
            double windowWidth = window?.ActualWidth ?? 1920;

            // Calculate positions based on arrow direction with boundary checking
            switch (_arrowDirection)
            {
                // The callout is centred over the element, then pushed back inside a 10px margin
                // at each window edge. For example, if the element is at X=1800, 100 wide, the
                // callout is 300 wide and the window is 1920: the centred X of -100 overflows on
                // the right, so the callout moves to Right minus 300, which is -200.
                case ArrowDirection.Down:
                    // Position callout above the element, arrow pointing down
                    double xPosDown = adornedRect.Left + (adornedRect.Width - calloutSize.Width) / 2;

                    // Calculate actual screen position of the adorned element
                    var elementScreenPos = new Point(0, 0);
                    if (window != null)
                    {
                        // TransformToAncestor throws when the element is not a descendant of the
                        // window. In that case the origin offset stays at (0,0).
                        try
                        {
                            elementScreenPos = AdornedElement.TransformToAncestor(window)
                                .Transform(new Point(0, 0));
                        }
                        catch { }
                    }

                    // Check if callout extends beyond right edge of window
                    if (elementScreenPos.X + xPosDown + calloutSize.Width > windowWidth - 10)
                    {
                        // Shift callout to the left
                        xPosDown = adornedRect.Right - calloutSize.Width;
                    }

                    // Check if callout extends beyond left edge of window
                    if (elementScreenPos.X + xPosDown < 10)
                    {
                        // Align with left edge of window
                        xPosDown = 10 - elementScreenPos.X;
                    }

                    // The 20px gap above the element leaves room for the 15px-high arrow between
                    // the element and the callout.
                    calloutPosition = new Point(
                        xPosDown,
                        adornedRect.Top - calloutSize.Height - 20
                    );
                    // Subtracting 15, half of the 30px arrow width, centres the arrow's tip on the
                    // element's midline.
                    arrowPosition = new Point(
                        adornedRect.Left + adornedRect.Width / 2 - 15,
                        adornedRect.Top - 20
                    );
                    break;

                // The callout starts 20px below the element's bottom, where the arrow's base ends,
                // while the arrow sits 5px below it.
                case ArrowDirection.Up:
                    // Position callout below the element, arrow pointing up
                    calloutPosition = new Point(
                        adornedRect.Left + (adornedRect.Width - calloutSize.Width) / 2,
                        adornedRect.Bottom + 20
                    );
                    arrowPosition = new Point(
                        adornedRect.Left + adornedRect.Width / 2 - 15,
                        adornedRect.Bottom + 20 - 15
                    );
                    break;

                // The arrow's right edge meets the callout's left edge at Right + 20, because the
                // arrow is 15px wide and starts 15px earlier.
                case ArrowDirection.Left:
                    // Position callout to the right of the element, arrow pointing left
                    calloutPosition = new Point(
                        adornedRect.Right + 20,
                        adornedRect.Top + (adornedRect.Height - calloutSize.Height) / 2
                    );
                    arrowPosition = new Point(
                        adornedRect.Right + 20 - 15,
                        adornedRect.Top + adornedRect.Height / 2 - 15
                    );
                    break;

                case ArrowDirection.Right:
                    // Position callout to the left of the element, arrow pointing right
                    calloutPosition = new Point(
                        adornedRect.Left - calloutSize.Width - 20,
                        adornedRect.Top + (adornedRect.Height - calloutSize.Height) / 2
                    );
                    arrowPosition = new Point(
                        adornedRect.Left - 20,
                        adornedRect.Top + adornedRect.Height / 2 - 15
                    );
                    break;

                // No enum value reaches this branch. It only satisfies definite assignment for the
                // two points.
                default:
                    calloutPosition = new Point(0, 0);
                    arrowPosition = new Point(0, 0);
                    break;
            }

            // Ensure callout is not positioned off-screen (general boundary check)
            if (window != null)
            {
                // These checks map the computed callout origin into window coordinates and shift
                // it back inside the window. If the transform fails, the unadjusted position is
                // kept.
                try
                {
                    var adornedScreenPos = AdornedElement.TransformToAncestor(window)
                        .Transform(calloutPosition);

                    // Check left edge: a callout past the window's left edge is shifted so its
                    // left edge sits 10px inside, and the right edge is checked from there.
                    if (adornedScreenPos.X < 0)
                    {
                        calloutPosition.X += 10 - adornedScreenPos.X;
                        adornedScreenPos.X = 10;
                    }

                    // Check right edge
                    // Keep within safe bounds (50px from right edge for safety)
                    if (adornedScreenPos.X + calloutSize.Width > windowWidth - 10)
                    {
                        // The check triggers at a 10px margin but corrects to a 50px margin. For
                        // example, with a window of 1000 and a right edge of 995, the callout
                        // shifts left by 45 and ends at 950.
                        double overflow = (adornedScreenPos.X + calloutSize.Width) - (windowWidth - 50);
                        calloutPosition.X -= overflow;
                    }

                    // Check bottom edge of window
                    var windowHeight = window.ActualHeight;
                    if (adornedScreenPos.Y + calloutSize.Height > windowHeight - 10)
                    {
                        // Same rule vertically: the callout is lifted so its bottom lands 50px
                        // above the window's bottom.
                        double overflow = (adornedScreenPos.Y + calloutSize.Height) - (windowHeight - 50);
                        calloutPosition.Y -= overflow;
                    }

                    // Check top edge of window
                    if (adornedScreenPos.Y < 10)
                    {
                        // Pushes the callout down until its top sits 10px from the window's top.
                        double overflow = 10 - adornedScreenPos.Y;
                        calloutPosition.Y += overflow;
                    }
                }
                catch (Exception) { }
            }

            // Arranging at DesiredSize, not finalSize, keeps the callout at its measured size even
            // though the adorner itself reports zero size.
            _calloutBorder.Arrange(new Rect(calloutPosition, calloutSize));
            _arrow.Arrange(new Rect(arrowPosition, _arrow.DesiredSize));

            return finalSize;
        }

        /// <summary>
        /// Start the pulse animation on the adorned element
        /// </summary>
        public void StartPulseAnimation()
        {
            // Only a FrameworkElement target gets the animation setup. For any other UIElement
            // this method does nothing.
            if (AdornedElement is FrameworkElement element)
            {
                // Create a highlight border around the element
                var highlightBorder = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(200, 0x2E, 0xCC, 0x71)), // Green
                    BorderThickness = new Thickness(3),
                    CornerRadius = new CornerRadius(5)
                };

                // Start animation
                highlightBorder.BeginAnimation(OpacityProperty, _pulseAnimation);
            }
        }

        /// <summary>
        /// Stop the pulse animation
        /// </summary>
        public void StopPulseAnimation()
        {
            // Passing null removes any opacity animation on the element, returning Opacity to its
            // base value.
            if (AdornedElement is FrameworkElement element)
            {
                // Called by the manager before the adorner is removed, so the element is not left
                // mid-fade.
                element.BeginAnimation(OpacityProperty, null);
            }
        }
    }
}
