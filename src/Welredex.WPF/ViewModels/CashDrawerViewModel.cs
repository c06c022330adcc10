/*
 * Manages the current user's cash drawer session through DrawerService. It finds an open session
 * on creation, opens and closes sessions, and records manual cash-in and cash-out entries using
 * Visual Basic input boxes. After each change the transactions are reloaded and ExpectedCash is
 * recomputed from the opening balance and the transaction list. Command availability follows
 * IsSessionActive, which is re-announced whenever ActiveSession changes. Closing asks for the
 * counted cash, then resets all local session state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Microsoft.VisualBasic;

namespace Welredex.WPF.ViewModels
{
    public class CashDrawerViewModel : ViewModelBase
    {
        private readonly DrawerService _drawerService;
        private readonly IdentityService _identityService;

        private CashDrawerSession? _activeSession;
        public CashDrawerSession? ActiveSession
        {
            get => _activeSession;
            // IsSessionActive is computed from ActiveSession and has no setter, so this extra
            // notification keeps its bindings in step.
            set { SetProperty(ref _activeSession, value); OnPropertyChanged(nameof(IsSessionActive)); }
        }

        public bool IsSessionActive => ActiveSession != null;

        private ObservableCollection<DrawerTransaction> _transactions = new();
        public ObservableCollection<DrawerTransaction> Transactions
        {
            get => _transactions;
            set => SetProperty(ref _transactions, value);
        }

        private decimal _expectedCash;
        public decimal ExpectedCash
        {
            get => _expectedCash;
            set => SetProperty(ref _expectedCash, value);
        }

        private decimal _openingBalance;
        public decimal OpeningBalance
        {
            get => _openingBalance;
            set => SetProperty(ref _openingBalance, value);
        }

        public ICommand OpenSessionCommand { get; }
        public ICommand CloseSessionCommand { get; }
        public ICommand AddCashCommand { get; }
        public ICommand WithdrawCashCommand { get; }

        public CashDrawerViewModel(DrawerService drawerService, IdentityService identityService)
        {
            _drawerService = drawerService;
            _identityService = identityService;

            // The can-execute predicates make Open available only when there is no session, and
            // the other three only during a session.
            OpenSessionCommand = new RelayCommand(async _ => await OpenSession(), _ => !IsSessionActive);
            CloseSessionCommand = new RelayCommand(async _ => await CloseSession(), _ => IsSessionActive);
            AddCashCommand = new RelayCommand(async _ => await RecordManualTransaction(DrawerTransactionType.CashIn), _ => IsSessionActive);
            WithdrawCashCommand = new RelayCommand(async _ => await RecordManualTransaction(DrawerTransactionType.CashOut), _ => IsSessionActive);

            LoadActiveSessionAsync();
        }

        private async Task LoadActiveSessionAsync()
        {
            // With no logged-in user, the view stays without a session and shows no error.
            if (_identityService.CurrentUser == null) return;
            try
            {
                ActiveSession = await _drawerService.GetActiveSessionAsync(_identityService.CurrentUser.Id);
                if (ActiveSession != null)
                {
                    await RefreshTransactionsAsync();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"خطأ في تحميل الوردية: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Reloads the session's transactions and derives ExpectedCash. Opening entries are
        /// skipped, so the opening amount counts once, through the session's OpeningBalance.
        /// CashOut and ExpensePayment subtract and every other type adds. Example: opening 500,
        /// CashIn 200, CashOut 50 and ExpensePayment 30 give 620. The updates run through the
        /// dispatcher so the bound properties change on the UI thread.
        /// </summary>
        private async Task RefreshTransactionsAsync()
        {
            if (ActiveSession == null) return;
            var txs = await _drawerService.GetTransactionsAsync(ActiveSession.Id);
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                Transactions = new ObservableCollection<DrawerTransaction>(txs.OrderByDescending(t => t.TransactionTime));
                decimal cash = ActiveSession.OpeningBalance;
                foreach (var tx in txs.Where(t => t.Type != DrawerTransactionType.Opening))
                {
                    if (tx.Type == DrawerTransactionType.CashOut || tx.Type == DrawerTransactionType.ExpensePayment) cash -= tx.Amount;
                    else cash += tx.Amount;
                }
                ExpectedCash = cash;
            });
        }

        /// <summary>
        /// Records an entry only if the amount parses as a decimal greater than zero; a cancelled
        /// box, text or zero stops with no message. An empty reason falls back to the dialog title
        /// as the description.
        /// </summary>
        private async Task RecordManualTransaction(DrawerTransactionType type)
        {
            if (ActiveSession == null) return;
            string title = type == DrawerTransactionType.CashIn ? "إضافة كاش يدوي" : "سحب كاش يدوي";
            
            string amountStr = Interaction.InputBox(
                type == DrawerTransactionType.CashIn ? "أدخل مبلغ الإضافة:" : "أدخل مبلغ السحب:", 
                title, "0");
            
            if (decimal.TryParse(amountStr, out decimal amount) && amount > 0)
            {
                string reason = Interaction.InputBox("أدخل السبب (اختياري):", title, "");
                await _drawerService.RecordTransactionAsync(ActiveSession.Id, amount, type, string.IsNullOrEmpty(reason) ? title : reason);
                await RefreshTransactionsAsync();
                System.Windows.MessageBox.Show("تم تسجيل العملية بنجاح", "نجاح");
            }
        }

        /// <summary>
        /// The OpeningBalance entered in the view is passed as the starting cash. Any failure from
        /// the service is shown as a message box.
        /// </summary>
        private async Task OpenSession()
        {
            if (_identityService.CurrentUser == null) return;
            try {
                ActiveSession = await _drawerService.OpenSessionAsync(_identityService.CurrentUser.Id, OpeningBalance);
                await RefreshTransactionsAsync();
            } catch (Exception ex) {
                System.Windows.MessageBox.Show(ex.Message, "خطأ");
            }
        }

        private async Task CloseSession()
        {
            if (ActiveSession == null) return;
            // The box is prefilled with ExpectedCash formatted to two decimals, so accepting the
            // default reports the computed figure.
            string actualCashStr = Interaction.InputBox("أدخل مبلغ الكاش الفعلي في الدرج:", "إغلاق الوردية", ExpectedCash.ToString("N2"));
            
            if (decimal.TryParse(actualCashStr, out decimal actualCash))
            {
                // Local state is cleared only after the service call returns. Input that does not
                // parse, including a cancelled box, leaves the session open.
                await _drawerService.CloseSessionAsync(ActiveSession.Id, actualCash, "تم الإغلاق يدوياً");
                ActiveSession = null;
                OpeningBalance = 0;
                Transactions.Clear();
                ExpectedCash = 0;
                System.Windows.MessageBox.Show("تم إغلاق الوردية بنجاح", "نجاح");
            }
        }

    }
}
