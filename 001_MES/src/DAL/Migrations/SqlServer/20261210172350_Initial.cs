using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MES.DAL.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three key strings are limited to 50 characters and non-null. Identity "1, 1"
            // starts at 1 and steps by 1.
            migrationBuilder.CreateTable(
                name: "FinalAssemblyScans",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastUpdatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DMC = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    IndexNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    ProductionOrder = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FinalAssemblyScans", x => x.Id);
                });

            // FinishedDateTime and FinishedDataJson are nullable because they are filled only when
            // an order is marked finished.
            migrationBuilder.CreateTable(
                name: "Orders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    OrderNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DataJson = table.Column<string>(type: "nvarchar(max)", maxLength: 104857600, nullable: false),
                    Finished = table.Column<bool>(type: "bit", nullable: false),
                    FinishedDateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FinishedDataJson = table.Column<string>(type: "nvarchar(max)", maxLength: 104857600, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Orders", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PalletInFeeds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PalletID = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    AmountOfUnloadedParts = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PalletInFeeds", x => x.Id);
                });

            // PalletID is nvarchar(450) with no maxLength. At 2 bytes per character that is 900
            // bytes, which keeps it usable as an index key, as the PalletOutFeeds index below
            // requires.
            migrationBuilder.CreateTable(
                name: "PalletOutFeeds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PalletID = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    QuantityWeldedValves = table.Column<int>(type: "int", nullable: false),
                    VariantName = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                    OrderNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PalletOutFeeds", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProcessDatas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    StemRfId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    DataJson = table.Column<string>(type: "nvarchar(max)", maxLength: 104857600, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessDatas", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Recipes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    Version = table.Column<int>(type: "int", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IndexName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    DataJson = table.Column<string>(type: "nvarchar(max)", maxLength: 104857600, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Recipes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Stems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MachineId = table.Column<int>(type: "int", nullable: false),
                    CreatedDateTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DMC = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    IndexNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    ProductionOrder = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Stems", x => x.Id);
                });

            // MachineId leads every key, so each machine's rows are searched separately. This
            // index is not unique, so duplicate DMC and order pairs are allowed.
            migrationBuilder.CreateIndex(
                name: "UX_FinalAssemblyScan_DMC_ProductionOrder",
                table: "FinalAssemblyScans",
                columns: new[] { "MachineId", "DMC", "ProductionOrder" });

            // Indexes ProductionOrder on its own, without MachineId.
            migrationBuilder.CreateIndex(
                name: "UX_FinalAssemblyScan_ProductionOrder",
                table: "FinalAssemblyScans",
                column: "ProductionOrder");

            // Serves lookups by machine and Finished flag, with Id as the last key for ordering
            // within that set.
            migrationBuilder.CreateIndex(
                name: "UX_Order_Finished_Id",
                table: "Orders",
                columns: new[] { "MachineId", "Finished", "Id" });

            // Unique per machine: the same order number may exist on two machines but not twice on
            // one.
            migrationBuilder.CreateIndex(
                name: "UX_Order_OrderNumber",
                table: "Orders",
                columns: new[] { "MachineId", "OrderNumber" },
                unique: true);

            // Non-unique: a pallet can feed in many times. CreatedDateTime orders its visits.
            migrationBuilder.CreateIndex(
                name: "IX_PalletInfeed_PalletID_CreatedDateTime",
                table: "PalletInFeeds",
                columns: new[] { "MachineId", "PalletID", "CreatedDateTime" });

            migrationBuilder.CreateIndex(
                name: "IX_PalletOutfeed_PalletID_CreatedDateTime",
                table: "PalletOutFeeds",
                columns: new[] { "MachineId", "PalletID", "CreatedDateTime" });

            // Not unique despite the prefix, so one stem RFID can have several process data rows.
            migrationBuilder.CreateIndex(
                name: "UX_StemRfId",
                table: "ProcessDatas",
                columns: new[] { "MachineId", "StemRfId" });

            // Each recipe change on a machine needs a new Version. Reusing an IndexName and
            // Version pair fails on insert.
            migrationBuilder.CreateIndex(
                name: "UX_Recipe_IndexName_Version",
                table: "Recipes",
                columns: new[] { "MachineId", "IndexName", "Version" },
                unique: true);

            // One stem row per DMC per machine. A second insert with the same DMC fails.
            migrationBuilder.CreateIndex(
                name: "UX_Stem_DMC",
                table: "Stems",
                columns: new[] { "MachineId", "DMC" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes, so no separate DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "FinalAssemblyScans");

            migrationBuilder.DropTable(
                name: "Orders");

            migrationBuilder.DropTable(
                name: "PalletInFeeds");

            migrationBuilder.DropTable(
                name: "PalletOutFeeds");

            migrationBuilder.DropTable(
                name: "ProcessDatas");

            migrationBuilder.DropTable(
                name: "Recipes");

            migrationBuilder.DropTable(
                name: "Stems");
        }
    }
}
