/*
 * Contract for talking to an external store: checking the connection, pushing one product's stock,
 * and moving products both ways with result counts.
 */
using Welredex.Domain.Entities;

namespace Welredex.Application.Interfaces;

public interface IIntegrationService
{
    Task<bool> TestConnectionAsync();
    Task SyncProductsAsync();
    Task UpdateStockAsync(Product product);
    Task SyncOrdersAsync();
    Task<(int Pulled, int Updated)> PullProductsAsync();
    Task<(int Pushed, int Errors)> PushProductsAsync();
}
