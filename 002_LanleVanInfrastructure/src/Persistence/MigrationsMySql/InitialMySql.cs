#nullable disable

namespace LanleVan.Infrastructure.Persistence.MigrationsMySql
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(MySqlAppDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260927011424_InitialMySql")]
    public partial class InitialMySql : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {

        }
    }
}
