/*
 * Holds the nested data types and a float parser used by the Model3DView control. There is an XML
 * number parser that tolerates a missing element, a bindable list item that tells the UI when its
 * placed state changes, and plain property holders for tooth label positions, arch point lists,
 * arch widths, distance measurements and classification points.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace TorriBex.Views {
    public partial class Model3DView : UserControl {
        internal static float ParseFloat(XElement el) {
            // A missing element yields 0 instead of throwing, but text that is not a number still
            // throws a FormatException.
            if (el == null) return 0f;
            // InvariantCulture makes "1.5" parse as 1.5 even on systems whose locale uses a comma
            // as the decimal separator.
            return float.Parse(el.Value, CultureInfo.InvariantCulture);
        }

        private class ClassificationItem : INotifyPropertyChanged {
            private bool _isPlaced;
            public string Key { get; }
            public string DisplayName { get; }
            public string TargetHint { get; }
            public string ToothLabel { get; }
            public bool IsPlaced {
                get => _isPlaced;
                // Only the derived StatusColor and StatusChar are announced, so bindings to those
                // two refresh on every set.
                set {
                    _isPlaced = value;
                    OnPropertyChanged("StatusColor");
                    OnPropertyChanged("StatusChar");
                }
            }

            private static readonly Brush _placedBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            private static readonly Brush _emptyBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            /// <summary>
            /// Frozen brushes can be shared by every instance and used across threads, and WPF
            /// skips change tracking for them.
            /// </summary>
            static ClassificationItem() { _placedBrush.Freeze(); _emptyBrush.Freeze(); }
            public Brush StatusColor => _isPlaced ? _placedBrush : _emptyBrush;
            public string StatusChar => _isPlaced ? "✓" : " ";
            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

            public ClassificationItem(string key, string display, string hint, string label) {
                Key = key;
                DisplayName = display;
                // The fixed prefix is stored in the property, so bindings show the combined text
                // as-is.
                TargetHint = "السن المستهدف: " + hint;
                ToothLabel = label;
            }
        }

        private enum JawType { Upper, Lower, Total }

        private class ToothLabelData {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        private class ArchData {
            public List<double[]> UpperArch { get; set; } = new();
            public List<double[]> LowerArch { get; set; } = new();
        }

        private class ArchWidthStore {
            /// <summary>
            /// Either jaw stays null until its data is assigned.
            /// </summary>
            public JawArchWidthData? Maxillary { get; set; }
            public JawArchWidthData? Mandibular { get; set; }
            public double PremolarWidth { get; set; }
            public double MolarWidth    { get; set; }
        }

        private class JawArchWidthData {
            public double[]? PremolarP1 { get; set; }
            public double[]? PremolarP2 { get; set; }
            public double[]? MolarP1    { get; set; }
            public double[]? MolarP2    { get; set; }
            public double PremolarWidth { get; set; }
            public double MolarWidth    { get; set; }
        }

        private class MeasurementData {
            public string ToothId { get; set; } = "";
            public double Distance { get; set; }
            /// <summary>
            /// Both points start as three zeros, so code can index them without a null check.
            /// </summary>
            public double[] P1 { get; set; } = new double[3];
            public double[] P2 { get; set; } = new double[3];
        }

        private class ClassificationPointData {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }
    }
}
