/*
 * Builds one manual journal entry as a list of lines, each holding an account, a debit and a
 * credit. When debits and credits balance, it posts the entry through the accounting service. The
 * entry view model owns the account list, which every line exposes for its picker. It listens to
 * each line's Debit and Credit changes to raise updates for the totals and their difference. Two
 * blank lines are added at start and after every save, and removal never goes below two.
 */
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Welredex.WPF.ViewModels
{
    public class JournalEntryViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly AccountingService _accountingService;
        private readonly SystemSettings _systemSettings;

        /// <summary>
        /// The totals are computed on read from this collection. Any change made outside a line's
        /// Debit or Credit setter must raise the three total properties by hand, as RemoveLine and
        /// SaveEntry do.
        /// </summary>
        public ObservableCollection<JournalEntryLineViewModel> Lines { get; } = new();
        public ObservableCollection<Account> Accounts { get; } = new();

        private DateTime _date = DateTime.Now;
        public DateTime Date { get => _date; set => SetProperty(ref _date, value); }

        private string _description = string.Empty;
        public string Description { get => _description; set => SetProperty(ref _description, value); }

        private string _reference = string.Empty;
        public string Reference { get => _reference; set => SetProperty(ref _reference, value); }

        public decimal TotalDebit => Lines.Sum(l => l.Debit);
        public decimal TotalCredit => Lines.Sum(l => l.Credit);
        public decimal Difference => TotalDebit - TotalCredit;
        public string CurrencySymbol => _systemSettings.CurrencySymbol;

        public ICommand SaveCommand { get; }
        public ICommand AddLineCommand { get; }
        public ICommand RemoveLineCommand { get; }

        public JournalEntryViewModel(IUnitOfWork unitOfWork, AccountingService accountingService, SystemSettings systemSettings)
        {
            _unitOfWork = unitOfWork;
            _accountingService = accountingService;
            _systemSettings = systemSettings;

            SaveCommand = new RelayCommand(async _ => await SaveEntry(), _ => CanSave());
            AddLineCommand = new RelayCommand(_ => AddLine());
            RemoveLineCommand = new RelayCommand(p => RemoveLine(p as JournalEntryLineViewModel));

            _systemSettings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SystemSettings.CurrencySymbol))
                {
                    OnPropertyChanged(nameof(CurrencySymbol));
                }
            };

            // Accounts load without being awaited while two blank lines are added at once. The
            // lines share the Accounts collection, so their pickers fill in when loading finishes.
            _ = LoadAccounts();
            AddLine();
            AddLine();
        }

        private async Task LoadAccounts()
        {
            try
            {
                var allAccounts = await _unitOfWork.Repository<Account>().GetAllAsync();
                // Group accounts are left out, so lines can only post to non-group accounts, which
                // are listed in Code order.
                var accounts = allAccounts.Where(a => !a.IsGroup).OrderBy(a => a.Code).ToList();
                App.Current.Dispatcher.Invoke(() =>
                {
                    Accounts.Clear();
                    foreach (var acc in accounts) Accounts.Add(acc);
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في تحميل الحسابات: {ex.Message}", "خطأ");
            }
        }

        private void AddLine()
        {
            var line = new JournalEntryLineViewModel(this);
            // This handler is the only link from a line's amounts to the parent's totals. A line
            // added without it would not update TotalDebit, TotalCredit or Difference.
            line.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(JournalEntryLineViewModel.Debit) || 
                    e.PropertyName == nameof(JournalEntryLineViewModel.Credit))
                {
                    OnPropertyChanged(nameof(TotalDebit));
                    OnPropertyChanged(nameof(TotalCredit));
                    OnPropertyChanged(nameof(Difference));
                }
            };
            Lines.Add(line);
        }

        private void RemoveLine(JournalEntryLineViewModel? line)
        {
            // A null parameter is ignored, and so is any removal that would leave fewer than two
            // lines.
            if (line != null && Lines.Count > 2)
            {
                Lines.Remove(line);
                OnPropertyChanged(nameof(TotalDebit));
                OnPropertyChanged(nameof(TotalCredit));
                OnPropertyChanged(nameof(Difference));
            }
        }

        /// <summary>
        /// Lines of debit 100 and credit 100 give Difference 0 and pass; debit 100 against credit
        /// 99.5 gives 0.5 and blocks saving. TotalDebit &gt; 0 rejects an all-zero entry. Requiring
        /// an account on every line is what makes SelectedAccount! in SaveEntry hold.
        /// </summary>
        private bool CanSave()
        {
            return !string.IsNullOrWhiteSpace(Description) &&
                   Lines.Count >= 2 &&
                   Math.Abs(Difference) < 0.001m &&
                   TotalDebit > 0 &&
                   Lines.All(l => l.SelectedAccount != null);
        }

        private async Task SaveEntry()
        {
            try
            {
                // Each line becomes a code, debit and credit tuple, and lines with both amounts at
                // zero are still included.
                var postLines = Lines.Select(l => (
                    AccountCode: l.SelectedAccount!.Code,
                    l.Debit,
                    l.Credit
                )).ToList();

                // The entry has no reference field: the reference goes with its description.
                var description = string.IsNullOrWhiteSpace(Reference) ? Description : $"{Description} - مرجع: {Reference}";
                await _accountingService.PostEntryAsync(Date, description, "ManualJV", Guid.Empty, postLines);
                
                // Changes are saved only after posting returns. If posting throws,
                // SaveChangesAsync is skipped and the form keeps its values for another try.
                await _unitOfWork.SaveChangesAsync();
                System.Windows.MessageBox.Show("تم حفظ القيد المحاسبي بنجاح", "نجاح");
                
                // Reset
                Description = string.Empty;
                Reference = string.Empty;
                Date = DateTime.Now;
                // Clear raises none of the lines' own events, so after the two fresh lines are
                // added the totals are raised explicitly.
                Lines.Clear();
                AddLine();
                AddLine();
                OnPropertyChanged(nameof(TotalDebit));
                OnPropertyChanged(nameof(TotalCredit));
                OnPropertyChanged(nameof(Difference));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ أثناء الحفظ: {ex.Message}", "خطأ");
            }
        }
    }

    public class JournalEntryLineViewModel : ViewModelBase
    {
        private Account? _selectedAccount;
        private decimal _debit;
        private decimal _credit;
        private readonly JournalEntryViewModel _parent;

        public JournalEntryLineViewModel(JournalEntryViewModel parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Every line returns the parent's single account collection, so loading the accounts once
        /// fills all the pickers.
        /// </summary>
        public ObservableCollection<Account> Accounts => _parent.Accounts;

        public Account? SelectedAccount
        {
            get => _selectedAccount;
            set => SetProperty(ref _selectedAccount, value);
        }

        public decimal Debit
        {
            get => _debit;
            set 
            {
                // A positive debit zeroes the credit, and the Credit setter does the reverse, so a
                // line has at most one positive side. For example, credit 30 followed by debit 50
                // leaves debit 50 and credit 0. Setting a side to zero or a negative value leaves
                // the other side as it is, which also stops the two setters from calling each
                // other again.
                if (SetProperty(ref _debit, value))
                {
                    if (value > 0) Credit = 0;
                }
            }
        }

        public decimal Credit
        {
            get => _credit;
            set 
            {
                if (SetProperty(ref _credit, value))
                {
                    if (value > 0) Debit = 0;
                }
            }
        }
    }
}
