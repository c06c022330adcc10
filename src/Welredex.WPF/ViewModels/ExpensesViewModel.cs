/*
 * Lists all stored expenses, newest first, with a running total over the whole list. Adding an
 * expense opens a modal dialog owned by the main window. If the dialog reports success, the view
 * model builds an `Expense` from the dialog fields and the current user's id. It then passes that
 * expense, together with the drawer-deduction flag, to `ExpenseService`, and reloads the list.
 * Load and save errors are shown in message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Views;

namespace Welredex.WPF.ViewModels;

public class ExpensesViewModel : ViewModelBase
{
    public string CurrencySymbol => _systemSettings.CurrencySymbol;

    private ObservableCollection<Expense> _expenses = new();
    public ObservableCollection<Expense> Expenses
    {
        get => _expenses;
        set => SetProperty(ref _expenses, value);
    }

    private decimal _totalExpenses;
    public decimal TotalExpenses
    {
        get => _totalExpenses;
        set => SetProperty(ref _totalExpenses, value);
    }

    public ICommand AddExpenseCommand { get; }

    private readonly IUnitOfWork _unitOfWork;
    private readonly ExpenseService _expenseService;
    private readonly IdentityService _identityService;
    private readonly Services.SystemSettings _systemSettings;

    public ExpensesViewModel(IUnitOfWork unitOfWork, ExpenseService expenseService, IdentityService identityService, Services.SystemSettings systemSettings)
    {
        _unitOfWork = unitOfWork;
        _expenseService = expenseService;
        _identityService = identityService;
        _systemSettings = systemSettings;

        AddExpenseCommand = new RelayCommand(async _ => await AddExpense());
        _ = LoadExpensesAsync();
    }

    /// <summary>
    /// Replaces the whole collection rather than editing it, so the binding is notified through the
    /// `Expenses` setter. The total covers every expense, not one date range.
    /// </summary>
    public async Task LoadExpensesAsync()
    {
        try
        {
            var expenses = await _unitOfWork.Repository<Expense>().GetAllAsync();
            Expenses = new ObservableCollection<Expense>(expenses.OrderByDescending(e => e.Date));
            TotalExpenses = Expenses.Sum(e => e.Amount);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"خطأ في تحميل المصروفات: {ex.Message}", "خطأ");
        }
    }

    private async Task AddExpense()
    {
        var dialogVm = new ExpenseDialogViewModel();
        var dialog = new ExpenseDialog(dialogVm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            var expense = new Expense
            {
                Description = dialogVm.Description,
                Amount = dialogVm.Amount,
                Category = dialogVm.Category,
                Date = dialogVm.Date,
                UserId = _identityService.CurrentUser?.Id
            };

            try
            {
                await _expenseService.CreateExpenseAsync(expense, dialogVm.DeductFromDrawer);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في حفظ المصروف: {ex.Message}", "خطأ");
                // On a failed save the list is not reloaded and keeps its earlier contents.
                return;
            }
            await LoadExpensesAsync();
        }
    }
}
