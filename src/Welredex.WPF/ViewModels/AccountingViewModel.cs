/*
 * Loads the chart of accounts with their sub-accounts and keeps only top-level accounts, ordered
 * by Code. It fills in group balances by summing their descendants, then publishes the roots to
 * the bound Accounts collection. Loading starts in the constructor and can be repeated through
 * RefreshCommand. Each load replaces the collection instead of editing it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.WPF.ViewModels
{
    public class AccountingViewModel : ViewModelBase
    {
        private readonly AccountingService _accountingService;
        private readonly IUnitOfWork _unitOfWork;

        private ObservableCollection<Account> _accounts = new();
        public ObservableCollection<Account> Accounts
        {
            get => _accounts;
            set => SetProperty(ref _accounts, value);
        }

        public ICommand RefreshCommand { get; }

        public AccountingViewModel(AccountingService accountingService, IUnitOfWork unitOfWork)
        {
            _accountingService = accountingService;
            _unitOfWork = unitOfWork;

            RefreshCommand = new RelayCommand(async _ => await LoadAccountsAsync());

            LoadAccountsAsync();
        }

        public async Task LoadAccountsAsync()
        {
            try
            {
                // The "SubAccounts" include gives each account its children, so the recursive
                // balance pass can walk the tree starting from the roots.
                var list = await _unitOfWork.Repository<Account>().GetWithIncludesAsync("SubAccounts");
                
                // فقط الحسابات الرئيسية (الجذور)
                var rootAccounts = list.Where(a => a.ParentAccountId == null).OrderBy(a => a.Code).ToList();
                
                foreach (var root in rootAccounts.Where(a => a.IsGroup))
                {
                    CalculateGroupBalance(root);
                }

                Accounts = new ObservableCollection<Account>(rootAccounts);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في تحميل الحسابات: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// A non-group account returns its own Balance, while a group's Balance is overwritten with
        /// the sum of its children, recursively. Example: a group with leaves of 100 and 50 and a
        /// subgroup holding 25 ends at 175.
        /// </summary>
        private decimal CalculateGroupBalance(Account account)
        {
            if (!account.IsGroup) return account.Balance;

            decimal total = 0;
            foreach (var child in account.SubAccounts)
            {
                total += CalculateGroupBalance(child);
            }
            account.Balance = total;
            return total;
        }
    }
}
