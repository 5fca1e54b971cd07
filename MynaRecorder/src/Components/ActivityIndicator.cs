/*
 * Shows an activity lamp: a UserControl whose content is one stretched ellipse, filled grey while
 * inactive and, while active, switching between red and a light system brush each time Flash is
 * called. The control has no timer of its own, so the blink rate depends entirely on how often
 * something calls Flash.
 */
namespace MynaRecorder.Components {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public class ActivityIndicator : UserControl {
        private bool isActive;

        private readonly Ellipse ellipse = new Ellipse();

        public ActivityIndicator() {
            this.Content = this.ellipse;

            this.ellipse.Stroke = Brushes.Black;
            this.ellipse.Fill = DefinitionSet.Inactive;
            this.ellipse.StrokeThickness = DefinitionSet.StrokeThickness;
            this.ellipse.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.ellipse.VerticalAlignment = VerticalAlignment.Stretch;
        }

        public bool IsActive {
            get { return this.isActive; }
            set {
                // Assigning the value it already has does nothing, so setting true again does not
                // restart the blink cycle.
                if (value != this.isActive) {
                    this.isActive = value;

                    if (this.isActive) {
                        // Starting state at true makes the first Flash pick High, so the lamp
                        // turns red as soon as it is activated.
                        this.state = true;

                        this.Flash();
                    } else {
                        this.ellipse.Fill = DefinitionSet.Inactive;
                    }
                }
            }
        }

        private bool state;

        internal void Flash() {
            if (this.isActive) {
                this.ellipse.Fill = this.state ? DefinitionSet.High : DefinitionSet.Low;
                this.state = !this.state;
            }
        }

        private static class DefinitionSet {
            internal const double StrokeThickness = 1.0;
            internal static readonly Brush High = Brushes.Red;
            internal static readonly Brush Low = SystemColors.ControlLightLightBrush;
            internal static readonly Brush Inactive = SystemColors.ControlBrush;
        }
    }
}
