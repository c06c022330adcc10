/*
 * Entity Framework Core migration that adds a required decimal CostPrice column to SaleItems and
 * drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Welredex.Infrastructure.Migrations;

[DbContext(typeof(Welredex.Infrastructure.Persistence.WelredexDbContext))]
[Migration("20260122212506_AddSaleItemCostPrice")]
public partial class AddSaleItemCostPrice : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows get 0, since a non-nullable column needs a value.
        migrationBuilder.AddColumn<decimal>(name: "CostPrice", table: "SaleItems", nullable: false, defaultValue: 0m);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Stored cost values are lost; reapplying Up refills them with 0.
        migrationBuilder.DropColumn(name: "CostPrice", table: "SaleItems");
    }
}
