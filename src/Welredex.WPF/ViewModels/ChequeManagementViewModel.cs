/*
 * Lists cheques by due date and lets the user register or collect one. Each command hands the work
 * to ChequeService and then reloads the full list from the Cheque repository, so the view shows
 * saved state rather than an in-memory edit.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Interfaces;
using Welredex.Domain.Entities;
using Welredex.WPF.Views;

namespace Welredex.WPF.ViewModels;

public class ChequeManagementViewModel : ViewModelBase
{
    private readonly ChequeService _chequeService;
    private readonly IUnitOfWork _unitOfWork;
    private ObservableCollection<Cheque> _cheques = new();

    public ObservableCollection<Cheque> Cheques
    {
        get => _cheques;
        set => SetProperty(ref _cheques, value);
    }

    public ICommand AddChequeCommand { get; }
    public ICommand CollectChequeCommand { get; }

    public ChequeManagementViewModel(ChequeService chequeService, IUnitOfWork unitOfWork)
    {
        _chequeService = chequeService;
        _unitOfWork = unitOfWork;

        AddChequeCommand = new RelayCommand(async _ => await AddChequeAsync());
        // The command parameter is cast with as, so anything that is not a Cheque arrives as null
        // and CollectChequeAsync returns at once.
        CollectChequeCommand = new RelayCommand(async cheque => await CollectChequeAsync(cheque as Cheque));

        // Discarding the task lets the constructor return before data arrives; load errors are
        // caught and shown inside LoadChequesAsync.
        _ = LoadChequesAsync();
    }

    private async Task AddChequeAsync()
    {
        var dialog = new AddChequeDialog { Owner = System.Windows.Application.Current.MainWindow };
        // ShowDialog returns a nullable bool, so only an explicit true counts as confirmed, and a
        // confirmed dialog with no ResultCheque registers nothing.
        if (dialog.ShowDialog() == true && dialog.ResultCheque != null)
        {
            await _chequeService.RegisterChequeAsync(dialog.ResultCheque);
            await LoadChequesAsync();
        }
    }

    private async Task CollectChequeAsync(Cheque? cheque)
    {
        if (cheque == null) return;

        var result = MessageBox.Show(
            $"هل أنت متأكد من تحصيل الشيك رقم {cheque.ChequeNumber} بمبلغ {cheque.Amount:N2}؟",
            "تأكيد تحصيل", MessageBoxButton.YesNo);

        if (result == MessageBoxResult.Yes)
        {
            await _chequeService.CollectChequeAsync(cheque.Id);
            await LoadChequesAsync();
        }
    }

    public async Task LoadChequesAsync()
    {
        try
        {
            var cheques = await _unitOfWork.Repository<Cheque>().GetAllAsync();
            // A new collection is assigned instead of editing the old one, so the Cheques setter
            // reports one replacement; earliest due dates come first.
            Cheques = new ObservableCollection<Cheque>(cheques.OrderBy(c => c.DueDate));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"خطأ في تحميل الشيكات: {ex.Message}", "خطأ");
        }
    }
}
