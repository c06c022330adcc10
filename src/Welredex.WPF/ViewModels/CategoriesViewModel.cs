/*
 * Lists categories with a case-insensitive name search and adds, edits and deletes them through
 * the unit of work, using CategoryDialog for input. The full list is cached in _allCategories, and
 * every search or reload rebuilds the bound Categories collection from it, sorted by NameAr. After
 * each saved change the list is reloaded from the repository and
 * SystemSettings.TriggerCategoriesChanged is called. Errors appear as message boxes that include
 * the inner exception text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;

namespace Welredex.WPF.ViewModels
{
    public class CategoriesViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly SystemSettings _systemSettings;

        private ObservableCollection<Category> _categories = new();
        public ObservableCollection<Category> Categories
        {
            get => _categories;
            set => SetProperty(ref _categories, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            // Filtering reruns only when SetProperty reports an actual change, so assigning the
            // same text does nothing.
            set { if (SetProperty(ref _searchText, value)) FilterCategories(); }
        }

        public ICommand AddCategoryCommand { get; }
        public ICommand EditCategoryCommand { get; }
        public ICommand DeleteCategoryCommand { get; }

        /// <summary>
        /// Holds an unfiltered copy of the last load; searching never queries the repository.
        /// </summary>
        private List<Category> _allCategories = new();

        public CategoriesViewModel(IUnitOfWork unitOfWork, SystemSettings systemSettings)
        {
            _unitOfWork = unitOfWork;
            _systemSettings = systemSettings;

            AddCategoryCommand = new RelayCommand(async _ => await AddCategory());
            // The command parameter is cast with as, so anything that is not a Category arrives as
            // null and the handler returns early.
            EditCategoryCommand = new RelayCommand(async cat => await EditCategory(cat as Category));
            DeleteCategoryCommand = new RelayCommand(async cat => await DeleteCategory(cat as Category));

            LoadCategoriesAsync();
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                var list = await _unitOfWork.Repository<Category>().GetAllAsync();
                _allCategories = list.ToList();
                FilterCategories();
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("خطأ في تحميل الأصناف: " + ex.Message, "خطأ"); }
        }

        /// <summary>
        /// A blank or whitespace search shows every category. Otherwise it keeps those whose NameAr
        /// contains the text ignoring case, e.g. "ab" matches "Abc".
        /// </summary>
        private void FilterCategories()
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Categories = new ObservableCollection<Category>(_allCategories.OrderBy(x => x.NameAr));
            }
            else
            {
                var filtered = _allCategories.Where(c => c.NameAr.Contains(SearchText, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.NameAr).ToList();
                Categories = new ObservableCollection<Category>(filtered);
            }
        }

        private async Task AddCategory()
        {
            try {
                var dialog = new Views.CategoryDialog();
                if (dialog.ShowDialog() == true)
                {
                    await _unitOfWork.Repository<Category>().AddAsync(dialog.Category);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadCategoriesAsync();
                    NotifyPosRefresh();
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("خطأ في إضافة الصنف: " + GetErrorMessage(ex), "خطأ"); }
        }

        /// <summary>
        /// The dialog is given the category instance itself. On cancel, DiscardChangesAsync
        /// followed by a reload drops pending changes, so the list matches the store again.
        /// </summary>
        private async Task EditCategory(Category? category)
        {
            if (category == null) return;
            try {
                var dialog = new Views.CategoryDialog(category);
                if (dialog.ShowDialog() == true)
                {
                    _unitOfWork.Repository<Category>().Update(dialog.Category);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadCategoriesAsync();
                    NotifyPosRefresh();
                }
                else { await _unitOfWork.DiscardChangesAsync(); await LoadCategoriesAsync(); }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("خطأ في تعديل الصنف: " + GetErrorMessage(ex), "خطأ"); }
        }

        private async Task DeleteCategory(Category? category)
        {
            if (category == null) return;
            // Removal runs only after Yes is chosen in the confirmation box.
            if (System.Windows.MessageBox.Show($"هل أنت متأكد من حذف الصنف '{category.NameAr}'؟ ستتحول كافة المنتجات المرتبطة به لغير مصنفة.", "تأكيد الحذف", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
            {
                try {
                    _unitOfWork.Repository<Category>().Remove(category);
                    await _unitOfWork.SaveChangesAsync();
                    await LoadCategoriesAsync();
                    NotifyPosRefresh();
                } catch (Exception ex) { System.Windows.MessageBox.Show("خطأ في حذف الصنف: " + GetErrorMessage(ex), "خطأ"); }
            }
        }

        private void NotifyPosRefresh()
        {
            _systemSettings.TriggerCategoriesChanged();
        }

        /// <summary>
        /// Appends only the first inner exception's message on a new line; deeper inner exceptions
        /// are not included.
        /// </summary>
        private string GetErrorMessage(Exception ex)
        {
            string message = ex.Message;
            if (ex.InnerException != null) message += "\nInner: " + ex.InnerException.Message;
            return message;
        }
    }
}
