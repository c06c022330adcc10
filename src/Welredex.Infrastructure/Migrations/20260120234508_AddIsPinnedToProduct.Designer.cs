using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Welredex.Infrastructure.Persistence;

#nullable disable

namespace Welredex.Infrastructure.Migrations
{
    [DbContext(typeof(WelredexDbContext))]
    [Migration("20260120234508_AddIsPinnedToProduct")]
    partial class AddIsPinnedToProduct
    {
    }
}
