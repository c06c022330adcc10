/*
 * Holds one category's Id, two name strings (NameAr and NameEn) that start empty rather than null,
 * and an IsSelected flag whose setter goes through SetProperty.
 */
namespace Welredex.WPF.ViewModels
{
    public class CategoryViewModel : ViewModelBase
    {
        public Guid Id { get; set; }
        public string NameAr { get; set; } = string.Empty;
        public string NameEn { get; set; } = string.Empty;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
