/*
 * Holds one position's name, image count, source type, image folder and well id. Only PositionName
 * raises PropertyChanged, and only when the value actually changes; the other properties change
 * silently, so listeners are not told about them.
 */
using System.ComponentModel;

namespace vellefen
{
    // Represents a position with its name and image count
    public class PositionSummary : INotifyPropertyChanged
    {
        private string _positionName = string.Empty;
        
        public string PositionName
        {
            get => _positionName;
            set
            {
                // Uses ordinal string equality, so assigning the same text again raises no event.
                if (_positionName != value)
                {
                    _positionName = value;
                    OnPropertyChanged(nameof(PositionName));
                }
            }
        }
        
        public int ImageCount { get; set; }
        public string SourceType { get; set; } = string.Empty;
        public string ImageFolder { get; set; } = string.Empty;
        
        public int WellID { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
