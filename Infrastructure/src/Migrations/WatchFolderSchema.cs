/*
 * Extends the SQLite schema for watch-folder syncing. Up adds progress and watch-link columns to
 * the existing BatchTransfers and BatchItems tables, creates six tables, indexes them, and then
 * adds the foreign keys between them. WatchDirectories and WatchFolders refer to each other, so
 * WatchDirectories is created first with only its user and parent keys, WatchFolders then
 * references it through RootDirectoryId, and the key from WatchDirectories to WatchFolders is
 * added last, once both tables exist. CiEvents is created before the tables it points at, so its
 * directory and file keys are also added at the end. Down reverses this in dependency order: it
 * breaks the folder-directory cycle, drops the six tables, then removes the added indexes and
 * columns along with any data in them.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite rejects ALTER TABLE ADD COLUMN for a NOT NULL column without a non-null
            // default, so defaultValue 0L is required. Every BatchTransfers row that already
            // exists reads 0 after the migration.
            migrationBuilder.AddColumn<long>(
                name: "InFlightTransferredSize",
                table: "BatchTransfers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // DateTime is mapped to TEXT because SQLite has no date type. The column is nullable,
            // so rows that existed before this migration start out null.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastProgressOn",
                table: "BatchTransfers",
                type: "TEXT",
                nullable: true);

            // Follows the same rule as InFlightTransferredSize: the column is NOT NULL with a
            // default of 0, so existing transfers are filled with 0.
            migrationBuilder.AddColumn<long>(
                name: "LastSpeedBytes",
                table: "BatchTransfers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // This is a nullable TEXT timestamp like LastProgressOn, and existing rows get null.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSpeedSampledOn",
                table: "BatchTransfers",
                type: "TEXT",
                nullable: true);

            // Existing transfers get null here. The foreign key that has the database check this
            // value is added near the end of Up, once WatchDirectories exists. That key cascades,
            // so deleting the directory also deletes the transfer.
            migrationBuilder.AddColumn<long>(
                name: "WatchDirectoryId",
                table: "BatchTransfers",
                type: "INTEGER",
                nullable: true);

            // Existing rows get null. The key to WatchFolders is added at the end of Up with
            // cascade, so deleting a watch folder deletes the batch transfers linked to it.
            // Transfers with a null value are not affected.
            migrationBuilder.AddColumn<long>(
                name: "WatchFolderId",
                table: "BatchTransfers",
                type: "INTEGER",
                nullable: true);

            // Same NOT NULL, default 0 rule as the BatchTransfers column of this name, applied to
            // existing BatchItems rows.
            migrationBuilder.AddColumn<long>(
                name: "InFlightTransferredSize",
                table: "BatchItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // BatchItems gets WatchDirectoryId, WatchFileId and WatchFolderId as plain nullable
            // integers. Up adds no foreign key for any of the three, so the database does not
            // check them against the watch tables and does not touch items when those rows are
            // deleted.
            migrationBuilder.AddColumn<long>(
                name: "WatchDirectoryId",
                table: "BatchItems",
                type: "INTEGER",
                nullable: true);

            // Only WatchFileId is indexed on BatchItems, through the composite index with
            // CreatedById created further down.
            migrationBuilder.AddColumn<long>(
                name: "WatchFileId",
                table: "BatchItems",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "WatchFolderId",
                table: "BatchItems",
                type: "INTEGER",
                nullable: true);

            // Each new table has the same frame: an autoincrementing long Id, plus CreatedOn,
            // CreatedById and ModifiedOn. CreatedById has a cascading key to Users, so deleting a
            // user deletes that user's rows in all six tables. The Sqlite:Autoincrement annotation
            // emits AUTOINCREMENT, which stops SQLite from reusing the ids of deleted rows.
            // WatchDirectoryId is required, but its key and the other directory and file keys are
            // added at the end of Up, after those tables exist.
            migrationBuilder.CreateTable(
                name: "CiEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CiEventId = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    WatchDirectoryId = table.Column<long>(type: "INTEGER", nullable: false),
                    TargetWatchDirectoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    SourceWatchDirectoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    WatchFileId = table.Column<long>(type: "INTEGER", nullable: true),
                    CiAssetId = table.Column<string>(type: "TEXT", nullable: true),
                    CiAssetName = table.Column<string>(type: "TEXT", nullable: true),
                    CiFolderId = table.Column<string>(type: "TEXT", nullable: true),
                    CiFolderName = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Id is declared as the INTEGER primary key, which makes it SQLite's rowid for
                    // this table.
                    table.PrimaryKey("PK_CiEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CiEvents_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds captured local file-system events. Kind and ProcessStatus are INTEGER columns
            // and IsDirectory is a bool stored as INTEGER. AttemptCount, NextAttemptOn and
            // LastError live on the row itself. WatchFolderId is required, and its cascading key
            // is added at the end of Up because WatchFolders is created later.
            migrationBuilder.CreateTable(
                name: "LocalFsEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    OccurredOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CapturedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ResourcePath = table.Column<string>(type: "TEXT", nullable: true),
                    PreviousResourcePath = table.Column<string>(type: "TEXT", nullable: true),
                    IsDirectory = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProcessStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NextAttemptOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", nullable: true),
                    WatchFolderId = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalFsEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LocalFsEvents_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WatchFolderId is NOT NULL here, and its key to WatchFolders is added at the end of
            // Up with cascade, so a folder's audit entries are deleted with the folder. Category
            // is stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "WatchAuditEntries",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WatchFolderId = table.Column<long>(type: "INTEGER", nullable: false),
                    CiId = table.Column<string>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    ResourcePath = table.Column<string>(type: "TEXT", nullable: true),
                    PreviousResourcePath = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WatchAuditEntries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WatchAuditEntries_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created before WatchFolders so that WatchFolders.RootDirectoryId can reference it
            // inline. Its own required WatchFolderId therefore has no key yet and gets one at the
            // end of Up. Size and the four counters are NOT NULL longs, and NeedsRescan is a bool
            // stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "WatchDirectories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    FileCount = table.Column<long>(type: "INTEGER", nullable: false),
                    FolderCount = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedCount = table.Column<long>(type: "INTEGER", nullable: false),
                    FailedCount = table.Column<long>(type: "INTEGER", nullable: false),
                    CiFolderId = table.Column<string>(type: "TEXT", nullable: true),
                    WatchFolderId = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentWatchDirectoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    NeedsRescan = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WatchDirectories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WatchDirectories_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This self-reference forms the directory tree, and the nullable
                    // ParentWatchDirectoryId lets a directory have no parent. With cascade,
                    // deleting directory A whose child is B and grandchild is C also deletes B and
                    // C. The WatchFiles key then deletes the files of all three.
                    table.ForeignKey(
                        name: "FK_WatchDirectories_WatchDirectories_ParentWatchDirectoryId",
                        column: x => x.ParentWatchDirectoryId,
                        principalTable: "WatchDirectories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WatchDirectoryId is required, and the key below cascades. While foreign keys are
            // enforced, a file row cannot outlive its directory row.
            migrationBuilder.CreateTable(
                name: "WatchFiles",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    WatchDirectoryId = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    CiAssetId = table.Column<string>(type: "TEXT", nullable: true),
                    CiFolderId = table.Column<string>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WatchFiles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WatchFiles_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a WatchDirectories row deletes its WatchFiles rows. Through the
                    // CiEvents key with SetNull, any events pointing at those files keep their
                    // rows with WatchFileId cleared.
                    table.ForeignKey(
                        name: "FK_WatchFiles_WatchDirectories_WatchDirectoryId",
                        column: x => x.WatchDirectoryId,
                        principalTable: "WatchDirectories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last so that RootDirectoryId can point into WatchDirectories inline. Status
            // and Direction are INTEGER columns, NeedsRescan is a bool stored as INTEGER, and the
            // CI space and root folder ids are nullable TEXT.
            migrationBuilder.CreateTable(
                name: "WatchFolders",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    CiSpaceId = table.Column<string>(type: "TEXT", nullable: true),
                    CiRootFolderId = table.Column<string>(type: "TEXT", nullable: true),
                    RootDirectoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    LastHealthCheckOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NeedsRescan = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastEventCaptureTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastActivityOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WatchFolders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WatchFolders_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // RootDirectoryId cascades. Deleting the directory a folder names as its root
                    // deletes that folder row. The keys added at the end of Up then carry the
                    // delete on to the folder's directories, local events, audit entries and batch
                    // transfers.
                    table.ForeignKey(
                        name: "FK_WatchFolders_WatchDirectories_RootDirectoryId",
                        column: x => x.RootDirectoryId,
                        principalTable: "WatchDirectories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes sit on BatchTransfers, a table that survives a rollback. Down
            // therefore drops them explicitly, unlike the indexes of the new tables, which go away
            // with their tables.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_WatchDirectoryId",
                table: "BatchTransfers",
                column: "WatchDirectoryId");

            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_WatchFolderId",
                table: "BatchTransfers",
                column: "WatchFolderId");

            // SQLite can seek on an index by its leftmost columns. This index serves lookups by
            // WatchFileId alone or by WatchFileId plus CreatedById, but not by CreatedById alone.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_WatchFileId_CreatedById",
                table: "BatchItems",
                columns: new[] { "WatchFileId", "CreatedById" });

            // Unique, so inserting a second CiEvents row with an existing CiEventId fails. SQLite
            // treats NULLs as distinct in a unique index, so any number of rows may leave
            // CiEventId null.
            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_CiEventId",
                table: "CiEvents",
                column: "CiEventId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_CreatedById",
                table: "CiEvents",
                column: "CreatedById");

            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_SourceWatchDirectoryId",
                table: "CiEvents",
                column: "SourceWatchDirectoryId");

            // Status comes first and CreatedOn second, so the index supports selecting the events
            // in one status in creation order.
            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_Status_CreatedOn",
                table: "CiEvents",
                columns: new[] { "Status", "CreatedOn" });

            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_TargetWatchDirectoryId",
                table: "CiEvents",
                column: "TargetWatchDirectoryId");

            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_WatchDirectoryId",
                table: "CiEvents",
                column: "WatchDirectoryId");

            migrationBuilder.CreateIndex(
                name: "IX_CiEvents_WatchFileId",
                table: "CiEvents",
                column: "WatchFileId");

            migrationBuilder.CreateIndex(
                name: "IX_LocalFsEvents_CreatedById",
                table: "LocalFsEvents",
                column: "CreatedById");

            // Id leads this index, so its rows are ordered by Id first. The status, attempt count
            // and next-attempt time follow, so a scan over Id can test them from the index without
            // reading the table row.
            migrationBuilder.CreateIndex(
                name: "IX_LocalFsEvents_Id_ProcessStatus_AttemptCount_NextAttemptOn",
                table: "LocalFsEvents",
                columns: new[] { "Id", "ProcessStatus", "AttemptCount", "NextAttemptOn" });

            // The required WatchFolderId gets a single-column index. It also backs the cascading
            // key to WatchFolders added at the end of Up.
            migrationBuilder.CreateIndex(
                name: "IX_LocalFsEvents_WatchFolderId",
                table: "LocalFsEvents",
                column: "WatchFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_WatchAuditEntries_CreatedById",
                table: "WatchAuditEntries",
                column: "CreatedById");

            // With WatchFolderId leading and ResourcePath next, this index serves per-folder
            // queries and per-folder, per-path queries. It is not unique, so identical audit
            // entries can coexist.
            migrationBuilder.CreateIndex(
                name: "IX_WatchAuditEntries_WatchFolderId_ResourcePath_PreviousResourcePath_CiId_Category_CreatedOn",
                table: "WatchAuditEntries",
                columns: new[] { "WatchFolderId", "ResourcePath", "PreviousResourcePath", "CiId", "Category", "CreatedOn" });

            // CiFolderId is not unique here, so more than one directory row may carry the same CI
            // folder id.
            migrationBuilder.CreateIndex(
                name: "IX_WatchDirectories_CiFolderId",
                table: "WatchDirectories",
                column: "CiFolderId");

            // Leading with CreatedById, this index serves lookups of a user's directories by CI
            // folder id, optionally narrowed to one parent.
            migrationBuilder.CreateIndex(
                name: "IX_WatchDirectories_CreatedById_CiFolderId_ParentWatchDirectoryId",
                table: "WatchDirectories",
                columns: new[] { "CreatedById", "CiFolderId", "ParentWatchDirectoryId" });

            migrationBuilder.CreateIndex(
                name: "IX_WatchDirectories_ParentWatchDirectoryId",
                table: "WatchDirectories",
                column: "ParentWatchDirectoryId");

            // Supports finding the directories in one watch folder that are flagged NeedsRescan,
            // ordered by CreatedOn.
            migrationBuilder.CreateIndex(
                name: "IX_WatchDirectories_WatchFolderId_NeedsRescan_CreatedOn",
                table: "WatchDirectories",
                columns: new[] { "WatchFolderId", "NeedsRescan", "CreatedOn" });

            // WatchFolderId then ParentWatchDirectoryId lead, so the index serves listing a
            // parent's children within one folder. Size, counts, CreatedOn and SyncStatus can then
            // be read from the index itself.
            migrationBuilder.CreateIndex(
                name: "IX_WatchDirectories_WatchFolderId_ParentWatchDirectoryId_Size_FileCount_FolderCount_CreatedOn_SyncStatus",
                table: "WatchDirectories",
                columns: new[] { "WatchFolderId", "ParentWatchDirectoryId", "Size", "FileCount", "FolderCount", "CreatedOn", "SyncStatus" });

            migrationBuilder.CreateIndex(
                name: "IX_WatchFiles_CiAssetId",
                table: "WatchFiles",
                column: "CiAssetId");

            // Leads with CreatedById then CiFolderId, so it serves a user's files within one CI
            // folder, optionally narrowed by Path.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFiles_CreatedById_CiFolderId_Path_Size_CreatedOn_SyncStatus",
                table: "WatchFiles",
                columns: new[] { "CreatedById", "CiFolderId", "Path", "Size", "CreatedOn", "SyncStatus" });

            // Unique on the pair, so a directory holds at most one file row per Path, and a second
            // insert of the same directory and path fails. Rows with a null Path do not conflict
            // with each other.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFiles_WatchDirectoryId_Path",
                table: "WatchFiles",
                columns: new[] { "WatchDirectoryId", "Path" },
                unique: true);

            // Non-unique companion to the unique index. It leads with WatchDirectoryId as well,
            // and then carries Size, CreatedOn and SyncStatus for per-directory listings.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFiles_WatchDirectoryId_Size_CreatedOn_SyncStatus",
                table: "WatchFiles",
                columns: new[] { "WatchDirectoryId", "Size", "CreatedOn", "SyncStatus" });

            migrationBuilder.CreateIndex(
                name: "IX_WatchFolders_CiRootFolderId",
                table: "WatchFolders",
                column: "CiRootFolderId");

            // Serves a user's folders filtered by Status and Direction in creation order.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFolders_CreatedById_Status_Direction_CreatedOn",
                table: "WatchFolders",
                columns: new[] { "CreatedById", "Status", "Direction", "CreatedOn" });

            // Leads with Direction and Status, then CiSpaceId. It fits selecting active folders of
            // one direction in a CI space, ordered by LastEventCaptureTime.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFolders_Direction_Status_CiSpaceId_LastEventCaptureTime_CreatedOn",
                table: "WatchFolders",
                columns: new[] { "Direction", "Status", "CiSpaceId", "LastEventCaptureTime", "CreatedOn" });

            migrationBuilder.CreateIndex(
                name: "IX_WatchFolders_Direction_Status_NeedsRescan_CreatedOn",
                table: "WatchFolders",
                columns: new[] { "Direction", "Status", "NeedsRescan", "CreatedOn" });

            // This index is not unique, so the same Path may be registered more than once, even
            // with the same Direction.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFolders_Path_Direction",
                table: "WatchFolders",
                columns: new[] { "Path", "Direction" });

            // Unique, so a directory can be the root of at most one watch folder. Folders whose
            // RootDirectoryId is null do not conflict.
            migrationBuilder.CreateIndex(
                name: "IX_WatchFolders_RootDirectoryId",
                table: "WatchFolders",
                column: "RootDirectoryId",
                unique: true);

            // These keys come after every table exists, which is what lets the WatchFolders and
            // WatchDirectories cycle and the CiEvents references be expressed at all. Deleting a
            // watch directory deletes the batch transfers that link to it.
            migrationBuilder.AddForeignKey(
                name: "FK_BatchTransfers_WatchDirectories_WatchDirectoryId",
                table: "BatchTransfers",
                column: "WatchDirectoryId",
                principalTable: "WatchDirectories",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BatchTransfers_WatchFolders_WatchFolderId",
                table: "BatchTransfers",
                column: "WatchFolderId",
                principalTable: "WatchFolders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // No onDelete is given, so ReferentialAction.NoAction applies. While foreign keys are
            // enforced, deleting a directory still named as an event's SourceWatchDirectoryId is
            // rejected rather than clearing or removing the event.
            migrationBuilder.AddForeignKey(
                name: "FK_CiEvents_WatchDirectories_SourceWatchDirectoryId",
                table: "CiEvents",
                column: "SourceWatchDirectoryId",
                principalTable: "WatchDirectories",
                principalColumn: "Id");

            // Same no-action rule as the source key: a directory still named as
            // TargetWatchDirectoryId cannot be deleted while events refer to it.
            migrationBuilder.AddForeignKey(
                name: "FK_CiEvents_WatchDirectories_TargetWatchDirectoryId",
                table: "CiEvents",
                column: "TargetWatchDirectoryId",
                principalTable: "WatchDirectories",
                principalColumn: "Id");

            // WatchDirectoryId is required on CiEvents, so this key cascades and deleting the
            // directory deletes its events.
            migrationBuilder.AddForeignKey(
                name: "FK_CiEvents_WatchDirectories_WatchDirectoryId",
                table: "CiEvents",
                column: "WatchDirectoryId",
                principalTable: "WatchDirectories",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // WatchFileId is nullable, which SetNull needs. Deleting a file keeps its events and
            // sets their WatchFileId to null.
            migrationBuilder.AddForeignKey(
                name: "FK_CiEvents_WatchFiles_WatchFileId",
                table: "CiEvents",
                column: "WatchFileId",
                principalTable: "WatchFiles",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // Deleting a watch folder deletes its captured local file-system events.
            migrationBuilder.AddForeignKey(
                name: "FK_LocalFsEvents_WatchFolders_WatchFolderId",
                table: "LocalFsEvents",
                column: "WatchFolderId",
                principalTable: "WatchFolders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a watch folder deletes its audit entries.
            migrationBuilder.AddForeignKey(
                name: "FK_WatchAuditEntries_WatchFolders_WatchFolderId",
                table: "WatchAuditEntries",
                column: "WatchFolderId",
                principalTable: "WatchFolders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This key closes the cycle between WatchFolders and WatchDirectories. Since
            // RootDirectoryId also cascades, deleting either a folder or its root directory
            // removes the other and the folder's whole directory tree.
            migrationBuilder.AddForeignKey(
                name: "FK_WatchDirectories_WatchFolders_WatchFolderId",
                table: "WatchDirectories",
                column: "WatchFolderId",
                principalTable: "WatchFolders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts with the BatchTransfers keys because BatchTransfers survives the
            // rollback while the tables these keys point at are about to be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_BatchTransfers_WatchDirectories_WatchDirectoryId",
                table: "BatchTransfers");

            migrationBuilder.DropForeignKey(
                name: "FK_BatchTransfers_WatchFolders_WatchFolderId",
                table: "BatchTransfers");

            // Removing this key leaves WatchFolders and WatchDirectories no longer referring to
            // each other in both directions before the tables are dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_WatchFolders_WatchDirectories_RootDirectoryId",
                table: "WatchFolders");

            // Dependents are dropped first: CiEvents refers to WatchFiles and WatchDirectories,
            // and LocalFsEvents and WatchAuditEntries refer to WatchFolders. Dropping a table also
            // drops its indexes, so the new tables' indexes need no DropIndex calls.
            migrationBuilder.DropTable(
                name: "CiEvents");

            migrationBuilder.DropTable(
                name: "LocalFsEvents");

            migrationBuilder.DropTable(
                name: "WatchAuditEntries");

            // WatchFiles is dropped before WatchDirectories because each file row refers to a
            // directory.
            migrationBuilder.DropTable(
                name: "WatchFiles");

            migrationBuilder.DropTable(
                name: "WatchDirectories");

            // WatchFolders goes last. Its key into WatchDirectories is already gone, and
            // WatchDirectories, which referred to it, has been dropped.
            migrationBuilder.DropTable(
                name: "WatchFolders");

            // Indexes on the surviving tables are dropped before their columns because SQLite
            // refuses to drop a column that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_BatchTransfers_WatchDirectoryId",
                table: "BatchTransfers");

            migrationBuilder.DropIndex(
                name: "IX_BatchTransfers_WatchFolderId",
                table: "BatchTransfers");

            migrationBuilder.DropIndex(
                name: "IX_BatchItems_WatchFileId_CreatedById",
                table: "BatchItems");

            // Dropping a column discards its values, so progress and speed figures recorded after
            // Up are lost on rollback.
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

            // The BatchTransfers watch columns can be dropped here because their keys and indexes
            // were removed at the start and just above.
            migrationBuilder.DropColumn(
                name: "WatchDirectoryId",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "WatchFolderId",
                table: "BatchTransfers");

            migrationBuilder.DropColumn(
                name: "InFlightTransferredSize",
                table: "BatchItems");

            // These BatchItems columns never had keys, and only WatchFileId had an index, which
            // was dropped above. Dropping them loses any links stored after Up.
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
