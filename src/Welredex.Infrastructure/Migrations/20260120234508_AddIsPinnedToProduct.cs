/*
 * Adds a non-null IsPinned flag to Products, and Down drops it again.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Welredex.Infrastructure.Migrations
{
    public partial class AddIsPinnedToProduct : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false lets a non-null column be added to a table that already has
            // rows, and each of those rows starts unpinned.
            migrationBuilder.AddColumn<bool>(name: "IsPinned", table: "Products", nullable: false, defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "IsPinned", table: "Products");
        }
    }
}
