using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Welredex.Infrastructure.Migrations;

[DbContext(typeof(Welredex.Infrastructure.Persistence.WelredexDbContext))]
[Migration("20260122212506_AddSaleItemCostPrice")]
public partial class AddSaleItemCostPrice : Migration
{
}
