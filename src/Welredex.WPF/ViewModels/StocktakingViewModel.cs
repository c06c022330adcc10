/*
 * Lists inventory audits newest first and lets the user start a new audit or open one in
 * AuditDetailsDialog. Committing an audit there goes through StocktakingService and then reloads
 * the list. The list is loaded once at construction and again after each start or commit.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Welredex.WPF.Views;

namespace Welredex.WPF.ViewModels;

public class StocktakingViewModel : ViewModelBase
{
    private readonly StocktakingService _stocktakingService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IdentityService _identityService;

    private ObservableCollection<InventoryAudit> _audits = new();
    public ObservableCollection<InventoryAudit> Audits
    {
        get => _audits;
        set => SetProperty(ref _audits, value);
    }

    public ICommand StartAuditCommand { get; }
    public ICommand ViewDetailsCommand { get; }

    public StocktakingViewModel(StocktakingService stocktakingService, IUnitOfWork unitOfWork, IdentityService identityService)
    {
        _stocktakingService = stocktakingService;
        _unitOfWork = unitOfWork;
        _identityService = identityService;
        StartAuditCommand = new RelayCommand(async o => await StartNewAuditAsync(), _ => true);
        ViewDetailsCommand = new RelayCommand(async o => await ViewAuditDetailsAsync(o as InventoryAudit), _ => true);
        
        // Not awaited: the constructor returns before the list is filled.
        LoadAuditsAsync();
    }

    private async Task ViewAuditDetailsAsync(InventoryAudit? audit)
    {
        if (audit == null) return;

        // The passed audit may lack its items, so it is fetched again with Items and each item's
        // Product. All audits are loaded with those includes, and the match is picked by Id in
        // memory.
        var fullAudit = (await _unitOfWork.Repository<InventoryAudit>().GetWithIncludesAsync(new[] { "Items", "Items.Product" }))
                            .FirstOrDefault(a => a.Id == audit.Id);

        if (fullAudit == null) return;

        var details = new AuditDetailsDialog(fullAudit)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // Commit errors are caught inside the handler and shown, because nothing awaits an async
        // event handler; the list reloads only after a successful commit.
        details.OnCommit += async (a) => {
            try {
                await _stocktakingService.CommitAuditAsync(a.Id, _identityService.CurrentUser?.Id ?? Guid.Empty);
                await LoadAuditsAsync();
            } catch (Exception ex) {
                System.Windows.MessageBox.Show("خطأ في تطبيق الجرد: " + ex.Message);
            }
        };
        
        details.ShowDialog();
    }

    private async Task StartNewAuditAsync()
    {
        try
        {
            await _stocktakingService.StartAuditAsync($"جرد جديد بتاريخ {DateTime.Now:yyyy/MM/dd}");
            MessageBox.Show("تم بدء جلسة جرد بنجاح. يمكنك الآن البدء في إدخال الكميات الفعلية.");
            await LoadAuditsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("خطأ أثناء بدء الجرد: " + ex.Message);
        }
    }

    public async Task LoadAuditsAsync()
    {
        var data = await _unitOfWork.Repository<InventoryAudit>().GetAllAsync();
        // The collection is replaced rather than refilled, so the setter tells the view about a
        // new Audits list, ordered by AuditDate descending.
        Audits = new ObservableCollection<InventoryAudit>(data.OrderByDescending(a => a.AuditDate));
    }
}
