/*
 * Flat row for an invoice list: display fields copied from a sale, plus the source `Sale` in
 * `RawSale`. Auto-properties raise no change notifications, so later edits don't refresh bindings.
 */
using System;
using System.Windows;
using Welredex.Application.Services;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.WPF.Services;
using Welredex.WPF.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Welredex.WPF.ViewModels;

public class InvoiceItemViewModel : ViewModelBase
{
    public Guid Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = "عميل نقدي";
    public DateTime SaleDate { get; set; }
    public decimal FinalAmount { get; set; }
    public Sale RawSale { get; set; } = null!;
}
