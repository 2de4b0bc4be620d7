using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Migrations
{
    [DbContext(typeof(Infrastructure.Data.ApplicationDbContext))]
    [Migration("20260405190135_WatchFolderSchema")]
    public partial class WatchFolderSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys on BatchTransfers and WatchFolders are dropped first so that no
            // remaining constraint references WatchDirectories or WatchFolders when those tables
            // are removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_BatchTransfers_WatchDirectories_WatchDirectoryId",
                table: "BatchTransfers");

            migrationBuilder.DropForeignKey(
                name: "FK_BatchTransfers_WatchFolders_WatchFolderId",
                table: "BatchTransfers");

            // WatchFolders points to WatchDirectories through RootDirectoryId, so this link must
            // go before either table can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_WatchFolders_WatchDirectories_RootDirectoryId",
                table: "WatchFolders");

            migrationBuilder.DropTable(
                name: "CiEvents");

            migrationBuilder.DropTable(
                name: "LocalFsEvents");

            migrationBuilder.DropTable(
                name: "WatchAuditEntries");

            migrationBuilder.DropTable(
                name: "WatchFiles");

            // WatchDirectories is dropped before WatchFolders; this order depends on the
            // RootDirectoryId key having already been removed above.
            migrationBuilder.DropTable(
                name: "WatchDirectories");

            migrationBuilder.DropTable(
                name: "WatchFolders");

            // These indexes cover the WatchDirectoryId, WatchFolderId and WatchFileId columns, so
            // they are removed before the columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_BatchTransfers_WatchDirectoryId",
                table: "BatchTransfers");

            migrationBuilder.DropIndex(
                name: "IX_BatchTransfers_WatchFolderId",
                table: "BatchTransfers");

            migrationBuilder.DropIndex(
                name: "IX_BatchItems_WatchFileId_CreatedById",
                table: "BatchItems");

            // The progress and speed columns are dropped alongside the watch columns; any values
            // stored in them are lost on revert.
            migrationBuilder.DropColumn(
                name: "InFlightTransferredSize",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "LastProgressOn",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "LastSpeedBytes",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "LastSpeedSampledOn",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "WatchDirectoryId",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "WatchFolderId",
                table: "BatchTransfers");

            // BatchItems loses both its progress column and all watch links, matching the reverted
            // BatchTransfers shape.
            migrationBuilder.DropColumn(
                name: "InFlightTransferredSize",
                table: "BatchItems");

            migrationBuilder.DropColumn(
                name: "WatchDirectoryId",
                table: "BatchItems");

            migrationBuilder.DropColumn(
                name: "WatchFileId",
                table: "BatchItems");

            migrationBuilder.DropColumn(
                name: "WatchFolderId",
                table: "BatchItems");
        }
    }
}
