/*
 * Loads audit log entries into a bound collection, keeping the 100 most recent by CreatedAt with
 * the newest first. Loading starts from the constructor without being awaited, so Logs is replaced
 * once the query finishes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.WPF.ViewModels
{
    public class AuditLogViewModel : ViewModelBase
    {
        private readonly IUnitOfWork _unitOfWork;
        private ObservableCollection<AuditLog> _logs = new();
        public ObservableCollection<AuditLog> Logs { get => _logs; set => SetProperty(ref _logs, value); }

        public AuditLogViewModel(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            LoadLogsAsync();
        }

        public async Task LoadLogsAsync()
        {
            var list = await _unitOfWork.Repository<AuditLog>().GetAllAsync();
            // With fewer than 100 entries, all of them are shown.
            var sorted = list.OrderByDescending(l => l.CreatedAt).Take(100).ToList();
            Logs = new ObservableCollection<AuditLog>(sorted);
        }
    }
}
