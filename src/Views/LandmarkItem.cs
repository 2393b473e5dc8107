/*
 * Holds a landmark's identifier, display name and two flags. Setting IsSelected or IsPlaced raises
 * PropertyChanged with that property's name, while setting Id or DisplayName raises nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorriBex.Views
{
    public class LandmarkItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Every set raises the event, even when the new value equals the old one.
            set { _isSelected = value; OnPropertyChanged(); }
        }

        private bool _isPlaced;
        public bool IsPlaced
        {
            get => _isPlaced;
            set { _isPlaced = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
