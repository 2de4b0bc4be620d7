/*
 * Creates the first SQLite schema: users, their settings rows, transfer batches, the files and
 * folders of each batch, and the stored parts of each item. Users is the root, since every other
 * table has a required cascading key to it, so deleting a user removes everything that belongs to
 * it. Deleting a batch removes its items and parts, and deleting an item removes its child items
 * and parts. Up creates the tables parents first and then all indexes; Down drops the tables
 * children first. Dates are stored as TEXT and booleans as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Users is created first because the other four tables point at it. CiUserId is
            // nullable yet unique through IX_Users_CiUserId at the end of Up. SQLite treats NULLs
            // in a unique index as distinct, so any number of users may lack it, while two equal
            // values are rejected.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CiUserId = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    FirstName = table.Column<string>(type: "TEXT", nullable: true),
                    LastName = table.Column<string>(type: "TEXT", nullable: true),
                    EmailNormalized = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Every interval and count column here is a required 32-bit integer with no default,
            // so an inserted row must carry each one, and CurrentUserId must name an existing
            // user.
            migrationBuilder.CreateTable(
                name: "AppConfigurations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CurrentUserId = table.Column<long>(type: "INTEGER", nullable: false),
                    PrepareDownloadsIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    DownloadWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    UploadWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    VerificationWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    ScanFoldersIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    FileHashWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    FileHashWorkerCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdateBatchStatusWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    RetryWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxTransferRetries = table.Column<int>(type: "INTEGER", nullable: false),
                    GetDownloadUrlsIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    CreateAssetsForUploadIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    PollUploadedAssetStatusWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    CalculateBatchStatsWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    SaveTransfersStateWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    SaveFilePartsWorkerIntervalMs = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppConfigurations", x => x.Id);
                    // The key is required and cascades, so deleting a user deletes its settings
                    // rows. Nothing makes CurrentUserId unique, so the schema allows several rows
                    // for one user.
                    table.ForeignKey(
                        name: "FK_AppConfigurations_Users_CurrentUserId",
                        column: x => x.CurrentUserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one row per transfer. The status, direction and resource-type columns are
            // required integers, while PauseSource, FailureReasonCode and CleanupStatus are
            // nullable, so NULL there is a state apart from any stored number. Sizes and counters
            // are required 64-bit integers. CreatedOn is required, and the other dates stay NULL
            // until set.
            migrationBuilder.CreateTable(
                name: "BatchTransfers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    TransferStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PrepareStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    VerificationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    ResourceType = table.Column<int>(type: "INTEGER", nullable: false),
                    PauseSource = table.Column<int>(type: "INTEGER", nullable: true),
                    CiSpaceId = table.Column<string>(type: "TEXT", nullable: true),
                    IsCatalog = table.Column<bool>(type: "INTEGER", nullable: false),
                    DestinationCiFolderId = table.Column<string>(type: "TEXT", nullable: true),
                    IntegrationInvocationRequestId = table.Column<string>(type: "TEXT", nullable: true),
                    IntegrationInvocationClientRequestId = table.Column<string>(type: "TEXT", nullable: true),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    TransferredSize = table.Column<long>(type: "INTEGER", nullable: false),
                    TransferredCount = table.Column<long>(type: "INTEGER", nullable: false),
                    FileCount = table.Column<long>(type: "INTEGER", nullable: false),
                    VerifiedCount = table.Column<long>(type: "INTEGER", nullable: false),
                    FailedCount = table.Column<long>(type: "INTEGER", nullable: false),
                    VerificationFailedCount = table.Column<long>(type: "INTEGER", nullable: false),
                    FolderCount = table.Column<long>(type: "INTEGER", nullable: false),
                    ClientPath = table.Column<string>(type: "TEXT", nullable: true),
                    ClientDriveName = table.Column<string>(type: "TEXT", nullable: true),
                    ServerPath = table.Column<string>(type: "TEXT", nullable: true),
                    HasAvailableDiskSpace = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompletedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PreparedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    VerifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FailureReasonCode = table.Column<int>(type: "INTEGER", nullable: true),
                    CleanupStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    DeleteFilesOnCancel = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Speed = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BatchTransfers", x => x.Id);
                    // A batch belongs to the user in CreatedById and is deleted together with that
                    // user.
                    table.ForeignKey(
                        name: "FK_BatchTransfers_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One table holds every item of a batch. ParentId and RootFolderId are nullable links
            // to other rows of this same table, so items form a tree inside a batch. BatchId and
            // CreatedById are required keys, and every boolean flag is required.
            migrationBuilder.CreateTable(
                name: "BatchItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    TransferStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    PrepareStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    VerificationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    BatchId = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    ServerAbsolutePath = table.Column<string>(type: "TEXT", nullable: true),
                    FolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    CiId = table.Column<string>(type: "TEXT", nullable: true),
                    UseDirectS3Upload = table.Column<bool>(type: "INTEGER", nullable: false),
                    UploadPackageId = table.Column<string>(type: "TEXT", nullable: true),
                    S3Key = table.Column<string>(type: "TEXT", nullable: true),
                    S3UploadId = table.Column<string>(type: "TEXT", nullable: true),
                    S3MultipartCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    PartCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentCiFolderId = table.Column<string>(type: "TEXT", nullable: true),
                    CiSpaceId = table.Column<string>(type: "TEXT", nullable: true),
                    IsFromCatalog = table.Column<bool>(type: "INTEGER", nullable: false),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    TransferredSize = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalAssetCount = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalFolderCount = table.Column<long>(type: "INTEGER", nullable: false),
                    ParentId = table.Column<long>(type: "INTEGER", nullable: true),
                    RootFolderId = table.Column<long>(type: "INTEGER", nullable: true),
                    LocalMd5Checksum = table.Column<string>(type: "TEXT", nullable: true),
                    CiMd5Checksum = table.Column<string>(type: "TEXT", nullable: true),
                    DownloadUrl = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    Exception = table.Column<string>(type: "TEXT", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PreparedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StartedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PausedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CanceledOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TransferredOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    VerifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FailedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OverrideExistingFile = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDownloadable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsArchiving = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsRestoring = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsIncomplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsExecutableFile = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsVirusDetected = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsUploading = table.Column<bool>(type: "INTEGER", nullable: false),
                    HasInsufficientDownloadRights = table.Column<bool>(type: "INTEGER", nullable: false),
                    FailureReasonCode = table.Column<int>(type: "INTEGER", nullable: true),
                    IsVerificationFailed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CanRetry = table.Column<bool>(type: "INTEGER", nullable: false),
                    Speed = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BatchItems", x => x.Id);
                    // Deleting an item cascades to the items whose ParentId names it, and from
                    // them further down, so removing a folder row removes its whole subtree. A
                    // NULL ParentId marks an item with no parent.
                    table.ForeignKey(
                        name: "FK_BatchItems_BatchItems_ParentId",
                        column: x => x.ParentId,
                        principalTable: "BatchItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Without onDelete, the action is NoAction. A row still named as RootFolderId
                    // by another item can only be deleted when that item goes in the same
                    // statement, as in a cascade from its batch or user.
                    table.ForeignKey(
                        name: "FK_BatchItems_BatchItems_RootFolderId",
                        column: x => x.RootFolderId,
                        principalTable: "BatchItems",
                        principalColumn: "Id");
                    // Deleting a batch deletes every item that carries its BatchId.
                    table.ForeignKey(
                        name: "FK_BatchItems_BatchTransfers_BatchId",
                        column: x => x.BatchId,
                        principalTable: "BatchTransfers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Items also cascade from their creating user directly, not only through their
                    // batch.
                    table.ForeignKey(
                        name: "FK_BatchItems_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per stored part of an item, with its number, size and ETag. Both BatchId and
            // BatchItemId are required cascading keys, so removing either the batch or the item
            // removes the part.
            migrationBuilder.CreateTable(
                name: "CompletedParts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PartNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    PartSize = table.Column<long>(type: "INTEGER", nullable: false),
                    ETag = table.Column<string>(type: "TEXT", nullable: true),
                    BatchId = table.Column<long>(type: "INTEGER", nullable: false),
                    BatchItemId = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<long>(type: "INTEGER", nullable: false),
                    ModifiedOn = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompletedParts", x => x.Id);
                    // Parts follow their item, so deleting one item, or a folder above it through
                    // the ParentId cascade, clears its parts.
                    table.ForeignKey(
                        name: "FK_CompletedParts_BatchItems_BatchItemId",
                        column: x => x.BatchItemId,
                        principalTable: "BatchItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Parts also cascade from their batch directly, so a batch delete clears them
                    // whether or not the item cascade reaches them first.
                    table.ForeignKey(
                        name: "FK_CompletedParts_BatchTransfers_BatchId",
                        column: x => x.BatchId,
                        principalTable: "BatchTransfers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The third cascading key ties each part to its user as well.
                    table.ForeignKey(
                        name: "FK_CompletedParts_Users_CreatedById",
                        column: x => x.CreatedById,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An index on a foreign key lets SQLite find the child rows on a user delete without
            // scanning the whole table, and it serves lookups of settings rows by user.
            migrationBuilder.CreateIndex(
                name: "IX_AppConfigurations_CurrentUserId",
                table: "AppConfigurations",
                column: "CurrentUserId");

            // With BatchId and ParentId fixed, the children of one parent come out already ordered
            // by CreatedOn. Each index on BatchItems is one more B-tree that every insert and
            // delete of an item must update.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_ParentId_CreatedOn",
                table: "BatchItems",
                columns: new[] { "BatchId", "ParentId", "CreatedOn" });

            // Narrows the children of one parent in a batch to one Direction.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_ParentId_Direction",
                table: "BatchItems",
                columns: new[] { "BatchId", "ParentId", "Direction" });

            // Rejects two items with the same name under the same parent in one batch. ParentId
            // and Name are nullable, though, and NULLs never collide here, so items without a
            // parent are not checked against one another by this index.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_ParentId_Name",
                table: "BatchItems",
                columns: new[] { "BatchId", "ParentId", "Name" },
                unique: true);

            // Size is part of the key, so the sizes of one parent's children can be summed or
            // ranged from the index alone, without reading table rows.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_ParentId_Size",
                table: "BatchItems",
                columns: new[] { "BatchId", "ParentId", "Size" });

            // Counting one parent's children by TransferStatus can be answered from this index
            // alone.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_ParentId_TransferStatus",
                table: "BatchItems",
                columns: new[] { "BatchId", "ParentId", "TransferStatus" });

            // A Path may occur only once per batch, so inserting the same path twice into one
            // batch fails. Rows with a NULL Path are exempt.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Path",
                table: "BatchItems",
                columns: new[] { "BatchId", "Path" },
                unique: true);

            // Counting a batch's items by both transfer and verification status can be answered
            // from this index alone, across all parents.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_TransferStatus_VerificationStatus",
                table: "BatchItems",
                columns: new[] { "BatchId", "TransferStatus", "VerificationStatus" });

            // Unlike the unique index above, this ignores ParentId and is not unique: it finds
            // items of one Type by name anywhere in a batch, and duplicate names are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Type_Name",
                table: "BatchItems",
                columns: new[] { "BatchId", "Type", "Name" });

            // The three indexes that start with BatchId and Type each add one status column, so a
            // batch's items of one type can be narrowed by that status.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Type_PrepareStatus",
                table: "BatchItems",
                columns: new[] { "BatchId", "Type", "PrepareStatus" });

            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Type_TransferStatus",
                table: "BatchItems",
                columns: new[] { "BatchId", "Type", "TransferStatus" });

            // CanRetry follows the transfer status, so items of one type and status in a batch can
            // be split by whether they may be retried.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Type_TransferStatus_CanRetry",
                table: "BatchItems",
                columns: new[] { "BatchId", "Type", "TransferStatus", "CanRetry" });

            // It works like the CanRetry index, with IsVerificationFailed as the last column.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Type_TransferStatus_IsVerificationFailed",
                table: "BatchItems",
                columns: new[] { "BatchId", "Type", "TransferStatus", "IsVerificationFailed" });

            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_BatchId_Type_VerificationStatus",
                table: "BatchItems",
                columns: new[] { "BatchId", "Type", "VerificationStatus" });

            // Finds a user's items by CiId across all batches, in CreatedOn order within each
            // CiId.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_CiId_CreatedOn",
                table: "BatchItems",
                columns: new[] { "CreatedById", "CiId", "CreatedOn" });

            // With user and local checksum fixed, the matching CiMd5Checksum values are read from
            // the index alone.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_LocalMd5Checksum_CiMd5Checksum",
                table: "BatchItems",
                columns: new[] { "CreatedById", "LocalMd5Checksum", "CiMd5Checksum" });

            // The same leading pair ordered by CreatedOn instead lists a user's items with one
            // local checksum from oldest to newest.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_LocalMd5Checksum_CreatedOn",
                table: "BatchItems",
                columns: new[] { "CreatedById", "LocalMd5Checksum", "CreatedOn" });

            // Lists a user's items of one Type in CreatedOn order across every batch.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_Type_CreatedOn",
                table: "BatchItems",
                columns: new[] { "CreatedById", "Type", "CreatedOn" });

            // Equality on the first four columns, then a test on DownloadUrl, keeps CreatedOn
            // order. SQLite treats DownloadUrl IS NULL as an equality for index use, so rows
            // without a URL still come out oldest first.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_Type_Direction_TransferStatus_DownloadUrl_CreatedOn",
                table: "BatchItems",
                columns: new[] { "CreatedById", "Type", "Direction", "TransferStatus", "DownloadUrl", "CreatedOn" });

            // Only a run of leading columns fixed by equality narrows the search. Once a column is
            // ranged or skipped, later ones such as CreatedOn can only filter rows, not supply
            // their order.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_Type_TransferStatus_Direction_IsDownloadable_RetryCount_CanRetry_CreatedOn",
                table: "BatchItems",
                columns: new[] { "CreatedById", "Type", "TransferStatus", "Direction", "IsDownloadable", "RetryCount", "CanRetry", "CreatedOn" });

            // Path comes before CreatedOn, so with the five leading columns fixed, items can be
            // sought by Path or read in Path order.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_Type_TransferStatus_PrepareStatus_Direction_Path_CreatedOn",
                table: "BatchItems",
                columns: new[] { "CreatedById", "Type", "TransferStatus", "PrepareStatus", "Direction", "Path", "CreatedOn" });

            // TotalAssetCount is last, so with the five leading columns fixed, items can be ranged
            // or read in order by their asset count.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_Type_TransferStatus_PrepareStatus_Direction_TotalAssetCount",
                table: "BatchItems",
                columns: new[] { "CreatedById", "Type", "TransferStatus", "PrepareStatus", "Direction", "TotalAssetCount" });

            // It covers per-user counts of items of one Type by transfer and verification status.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_CreatedById_Type_TransferStatus_VerificationStatus",
                table: "BatchItems",
                columns: new[] { "CreatedById", "Type", "TransferStatus", "VerificationStatus" });

            // Backs the self-referencing ParentId key. Each cascade step on an item delete finds
            // the children here instead of scanning BatchItems.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_ParentId",
                table: "BatchItems",
                column: "ParentId");

            // Backs the RootFolderId key: the NoAction check on an item delete finds rows that
            // still name it here.
            migrationBuilder.CreateIndex(
                name: "IX_BatchItems_RootFolderId",
                table: "BatchItems",
                column: "RootFolderId");

            // CreatedOn is second, so a user's batches come back in creation order, and Direction
            // and TransferStatus can only filter within that order.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_CreatedOn_Direction_TransferStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "CreatedOn", "Direction", "TransferStatus" });

            // Narrows a user's batches by Direction and then TransferStatus with equality on all
            // three columns.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_Direction_TransferStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "Direction", "TransferStatus" });

            // FileCount is second, so a user's batches can be ranged or ordered by file count
            // before the Direction and status filters.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_FileCount_Direction_TransferStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "FileCount", "Direction", "TransferStatus" });

            // A user's batch can be looked up by its client request id. The index is not unique,
            // so the schema allows repeated ids.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_IntegrationInvocationClientRequestId",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "IntegrationInvocationClientRequestId" });

            // The same lookup by request id, also not unique.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_IntegrationInvocationRequestId",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "IntegrationInvocationRequestId" });

            // Finds a user's batches by Name, then narrows by Direction and status.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_Name_Direction_TransferStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "Name", "Direction", "TransferStatus" });

            // Per-user filter on PrepareStatus alone, with TransferStatus added in the index
            // below.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_PrepareStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "PrepareStatus" });

            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_PrepareStatus_TransferStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "PrepareStatus", "TransferStatus" });

            // Per-user filter on TransferStatus; it is also a prefix of the next two indexes.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_TransferStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "TransferStatus" });

            // With user and status fixed, FileCount, VerifiedCount and FailedCount are read from
            // the index alone.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_TransferStatus_FileCount_VerifiedCount_FailedCount",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "TransferStatus", "FileCount", "VerifiedCount", "FailedCount" });

            // PauseSource is nullable, so a test for NULL still uses the index and keeps CreatedOn
            // order after it.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_TransferStatus_PauseSource_CreatedOn",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "TransferStatus", "PauseSource", "CreatedOn" });

            // Per-user filter on VerificationStatus.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_CreatedById_VerificationStatus",
                table: "BatchTransfers",
                columns: new[] { "CreatedById", "VerificationStatus" });

            // These two single-column indexes have no user column, so they serve filters on
            // prepare or transfer status across all users.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_PrepareStatus",
                table: "BatchTransfers",
                column: "PrepareStatus");

            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_TransferStatus",
                table: "BatchTransfers",
                column: "TransferStatus");

            // Without a user column, it finds batches of one status by cleanup state and
            // DeleteFilesOnCancel, in CreatedOn order.
            migrationBuilder.CreateIndex(
                name: "IX_BatchTransfers_TransferStatus_CleanupStatus_DeleteFilesOnCancel_CreatedOn",
                table: "BatchTransfers",
                columns: new[] { "TransferStatus", "CleanupStatus", "DeleteFilesOnCancel", "CreatedOn" });

            // Each part number can be stored only once per item and batch, so inserting an
            // existing part fails instead of adding a duplicate. All three columns are required,
            // so the rule covers every row. Because BatchId leads, this index also backs the batch
            // key.
            migrationBuilder.CreateIndex(
                name: "IX_CompletedParts_BatchId_BatchItemId_PartNumber",
                table: "CompletedParts",
                columns: new[] { "BatchId", "BatchItemId", "PartNumber" },
                unique: true);

            // The unique index above starts with BatchId, so it cannot serve lookups by
            // BatchItemId alone. This index backs the item key and its cascade.
            migrationBuilder.CreateIndex(
                name: "IX_CompletedParts_BatchItemId",
                table: "CompletedParts",
                column: "BatchItemId");

            // Backs the user key, so a user delete finds that user's parts without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_CompletedParts_CreatedById",
                table: "CompletedParts",
                column: "CreatedById");

            migrationBuilder.CreateIndex(
                name: "IX_Users_CiUserId",
                table: "Users",
                column: "CiUserId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables go children first: AppConfigurations and CompletedParts, then BatchItems
            // before BatchTransfers, and Users last. No drop leaves a remaining table with a key
            // into one already gone.
            migrationBuilder.DropTable(
                name: "AppConfigurations");

            migrationBuilder.DropTable(
                name: "CompletedParts");

            // BatchItems drops after CompletedParts, which references it.
            migrationBuilder.DropTable(
                name: "BatchItems");

            migrationBuilder.DropTable(
                name: "BatchTransfers");

            // Users goes last because every other table references it. Dropping a table also drops
            // its indexes, so Down needs no DropIndex calls.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
