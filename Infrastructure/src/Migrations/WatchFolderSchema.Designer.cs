using Infrastructure.Data;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class WatchFolderSchema
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("Domain.Entities.AppConfiguration", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("CalculateBatchStatsWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CreateAssetsForUploadIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CurrentUserId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DownloadWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FileHashWorkerCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FileHashWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("GetDownloadUrlsIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxTransferRetries")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PollUploadedAssetStatusWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrepareDownloadsIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SaveFilePartsWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SaveTransfersStateWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ScanFoldersIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UpdateBatchStatusWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UploadWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VerificationWorkerIntervalMs")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CurrentUserId");

                    b.ToTable("AppConfigurations");
                });

            modelBuilder.Entity("Domain.Entities.BatchItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("BatchId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CanRetry")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("CanceledOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiMd5Checksum")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiSpaceId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CompletedOn")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("Direction")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DownloadUrl")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("Exception")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FailedOn")
                        .HasColumnType("TEXT");

                    b.Property<int?>("FailureReasonCode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FolderPath")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasInsufficientDownloadRights")
                        .HasColumnType("INTEGER");

                    b.Property<long>("InFlightTransferredSize")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsArchived")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsArchiving")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDownloadable")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsExecutableFile")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFromCatalog")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsIncomplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsRestoring")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsUploading")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsVerificationFailed")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsVirusDetected")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalMd5Checksum")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OverrideExistingFile")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ParentCiFolderId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ParentId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PartCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PausedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("PrepareStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("PreparedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RootFolderId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("S3Key")
                        .HasColumnType("TEXT");

                    b.Property<bool>("S3MultipartCompleted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("S3UploadId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ServerAbsolutePath")
                        .HasColumnType("TEXT");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Speed")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("StartedOn")
                        .HasColumnType("TEXT");

                    b.Property<long>("TotalAssetCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TotalFolderCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TransferStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("TransferredOn")
                        .HasColumnType("TEXT");

                    b.Property<long>("TransferredSize")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UploadPackageId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("UseDirectS3Upload")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VerificationStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("VerifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<long?>("WatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("WatchFileId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("WatchFolderId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ParentId");

                    b.HasIndex("RootFolderId");

                    b.HasIndex("BatchId", "Path")
                        .IsUnique();

                    b.HasIndex("WatchFileId", "CreatedById");

                    b.HasIndex("BatchId", "ParentId", "CreatedOn");

                    b.HasIndex("BatchId", "ParentId", "Direction");

                    b.HasIndex("BatchId", "ParentId", "Name")
                        .IsUnique();

                    b.HasIndex("BatchId", "ParentId", "Size");

                    b.HasIndex("BatchId", "ParentId", "TransferStatus");

                    b.HasIndex("BatchId", "TransferStatus", "VerificationStatus");

                    b.HasIndex("BatchId", "Type", "Name");

                    b.HasIndex("BatchId", "Type", "PrepareStatus");

                    b.HasIndex("BatchId", "Type", "TransferStatus");

                    b.HasIndex("BatchId", "Type", "VerificationStatus");

                    b.HasIndex("CreatedById", "CiId", "CreatedOn");

                    b.HasIndex("CreatedById", "LocalMd5Checksum", "CiMd5Checksum");

                    b.HasIndex("CreatedById", "LocalMd5Checksum", "CreatedOn");

                    b.HasIndex("CreatedById", "Type", "CreatedOn");

                    b.HasIndex("BatchId", "Type", "TransferStatus", "CanRetry");

                    b.HasIndex("BatchId", "Type", "TransferStatus", "IsVerificationFailed");

                    b.HasIndex("CreatedById", "Type", "TransferStatus", "VerificationStatus");

                    b.HasIndex("CreatedById", "Type", "Direction", "TransferStatus", "DownloadUrl", "CreatedOn");

                    b.HasIndex("CreatedById", "Type", "TransferStatus", "PrepareStatus", "Direction", "TotalAssetCount");

                    b.HasIndex("CreatedById", "Type", "TransferStatus", "PrepareStatus", "Direction", "Path", "CreatedOn");

                    b.HasIndex("CreatedById", "Type", "TransferStatus", "Direction", "IsDownloadable", "RetryCount", "CanRetry", "CreatedOn");

                    b.ToTable("BatchItems");
                });

            modelBuilder.Entity("Domain.Entities.BatchTransfer", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiSpaceId")
                        .HasColumnType("TEXT");

                    b.Property<int?>("CleanupStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientDriveName")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientPath")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CompletedOn")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DeleteFilesOnCancel")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DestinationCiFolderId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Direction")
                        .HasColumnType("INTEGER");

                    b.Property<long>("FailedCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("FailureReasonCode")
                        .HasColumnType("INTEGER");

                    b.Property<long>("FileCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("FolderCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HasAvailableDiskSpace")
                        .HasColumnType("INTEGER");

                    b.Property<long>("InFlightTransferredSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("IntegrationInvocationClientRequestId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IntegrationInvocationRequestId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsCatalog")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastProgressOn")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastSpeedBytes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastSpeedSampledOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<int?>("PauseSource")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PrepareStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("PreparedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("ResourceType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ServerPath")
                        .HasColumnType("TEXT");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Speed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TransferStatus")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TransferredCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TransferredSize")
                        .HasColumnType("INTEGER");

                    b.Property<long>("VerificationFailedCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VerificationStatus")
                        .HasColumnType("INTEGER");

                    b.Property<long>("VerifiedCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("VerifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<long?>("WatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("WatchFolderId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("PrepareStatus");

                    b.HasIndex("TransferStatus");

                    b.HasIndex("WatchDirectoryId");

                    b.HasIndex("WatchFolderId");

                    b.HasIndex("CreatedById", "IntegrationInvocationClientRequestId");

                    b.HasIndex("CreatedById", "IntegrationInvocationRequestId");

                    b.HasIndex("CreatedById", "PrepareStatus");

                    b.HasIndex("CreatedById", "TransferStatus");

                    b.HasIndex("CreatedById", "VerificationStatus");

                    b.HasIndex("CreatedById", "Direction", "TransferStatus");

                    b.HasIndex("CreatedById", "PrepareStatus", "TransferStatus");

                    b.HasIndex("CreatedById", "CreatedOn", "Direction", "TransferStatus");

                    b.HasIndex("CreatedById", "FileCount", "Direction", "TransferStatus");

                    b.HasIndex("CreatedById", "Name", "Direction", "TransferStatus");

                    b.HasIndex("CreatedById", "TransferStatus", "PauseSource", "CreatedOn");

                    b.HasIndex("TransferStatus", "CleanupStatus", "DeleteFilesOnCancel", "CreatedOn");

                    b.HasIndex("CreatedById", "TransferStatus", "FileCount", "VerifiedCount", "FailedCount");

                    b.ToTable("BatchTransfers");
                });

            modelBuilder.Entity("Domain.Entities.CiEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiAssetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiAssetName")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiEventId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiFolderId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiFolderName")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("SourceWatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("TargetWatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Type")
                        .HasColumnType("TEXT");

                    b.Property<long>("WatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("WatchFileId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CiEventId")
                        .IsUnique();

                    b.HasIndex("CreatedById");

                    b.HasIndex("SourceWatchDirectoryId");

                    b.HasIndex("TargetWatchDirectoryId");

                    b.HasIndex("WatchDirectoryId");

                    b.HasIndex("WatchFileId");

                    b.HasIndex("Status", "CreatedOn");

                    b.ToTable("CiEvents");
                });

            modelBuilder.Entity("Domain.Entities.FilePart", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("BatchId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("BatchItemId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("ETag")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("PartNumber")
                        .HasColumnType("INTEGER");

                    b.Property<long>("PartSize")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("BatchItemId");

                    b.HasIndex("CreatedById");

                    b.HasIndex("BatchId", "BatchItemId", "PartNumber")
                        .IsUnique();

                    b.ToTable("CompletedParts");
                });

            modelBuilder.Entity("Domain.Entities.LocalFsEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CapturedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDirectory")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextAttemptOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("OccurredOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("PreviousResourcePath")
                        .HasColumnType("TEXT");

                    b.Property<int>("ProcessStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ResourcePath")
                        .HasColumnType("TEXT");

                    b.Property<long>("WatchFolderId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CreatedById");

                    b.HasIndex("WatchFolderId");

                    b.HasIndex("Id", "ProcessStatus", "AttemptCount", "NextAttemptOn");

                    b.ToTable("LocalFsEvents");
                });

            modelBuilder.Entity("Domain.Entities.User", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiUserId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailNormalized")
                        .HasColumnType("TEXT");

                    b.Property<string>("FirstName")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CiUserId")
                        .IsUnique();

                    b.ToTable("Users");
                });

            modelBuilder.Entity("Domain.Entities.WatchAuditEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Category")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("PreviousResourcePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResourcePath")
                        .HasColumnType("TEXT");

                    b.Property<long>("WatchFolderId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CreatedById");

                    b.HasIndex("WatchFolderId", "ResourcePath", "PreviousResourcePath", "CiId", "Category", "CreatedOn");

                    b.ToTable("WatchAuditEntries");
                });

            modelBuilder.Entity("Domain.Entities.WatchDirectory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiFolderId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CompletedCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<long>("FailedCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("FileCount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("FolderCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<bool>("NeedsRescan")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ParentWatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<long>("WatchFolderId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CiFolderId");

                    b.HasIndex("ParentWatchDirectoryId");

                    b.HasIndex("CreatedById", "CiFolderId", "ParentWatchDirectoryId");

                    b.HasIndex("WatchFolderId", "NeedsRescan", "CreatedOn");

                    b.HasIndex("WatchFolderId", "ParentWatchDirectoryId", "Size", "FileCount", "FolderCount", "CreatedOn", "SyncStatus");

                    b.ToTable("WatchDirectories");
                });

            modelBuilder.Entity("Domain.Entities.WatchFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiAssetId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiFolderId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<long>("WatchDirectoryId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CiAssetId");

                    b.HasIndex("WatchDirectoryId", "Path")
                        .IsUnique();

                    b.HasIndex("WatchDirectoryId", "Size", "CreatedOn", "SyncStatus");

                    b.HasIndex("CreatedById", "CiFolderId", "Path", "Size", "CreatedOn", "SyncStatus");

                    b.ToTable("WatchFiles");
                });

            modelBuilder.Entity("Domain.Entities.WatchFolder", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CiRootFolderId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CiSpaceId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedById")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedOn")
                        .HasColumnType("TEXT");

                    b.Property<int>("Direction")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastActivityOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastEventCaptureTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastHealthCheckOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ModifiedOn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<bool>("NeedsRescan")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<long?>("RootDirectoryId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CiRootFolderId");

                    b.HasIndex("RootDirectoryId")
                        .IsUnique();

                    b.HasIndex("Path", "Direction");

                    b.HasIndex("CreatedById", "Status", "Direction", "CreatedOn");

                    b.HasIndex("Direction", "Status", "NeedsRescan", "CreatedOn");

                    b.HasIndex("Direction", "Status", "CiSpaceId", "LastEventCaptureTime", "CreatedOn");

                    b.ToTable("WatchFolders");
                });

            modelBuilder.Entity("Domain.Entities.AppConfiguration", b =>
                {
                    b.HasOne("Domain.Entities.User", "CurrentUser")
                        .WithMany()
                        .HasForeignKey("CurrentUserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CurrentUser");
                });

            modelBuilder.Entity("Domain.Entities.BatchItem", b =>
                {
                    b.HasOne("Domain.Entities.BatchTransfer", "Batch")
                        .WithMany("Items")
                        .HasForeignKey("BatchId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.BatchItem", "Parent")
                        .WithMany("Children")
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Domain.Entities.BatchItem", "RootFolder")
                        .WithMany()
                        .HasForeignKey("RootFolderId");

                    b.Navigation("Batch");

                    b.Navigation("CreatedBy");

                    b.Navigation("Parent");

                    b.Navigation("RootFolder");
                });

            modelBuilder.Entity("Domain.Entities.BatchTransfer", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchDirectory", "WatchDirectory")
                        .WithMany()
                        .HasForeignKey("WatchDirectoryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Domain.Entities.WatchFolder", "WatchFolder")
                        .WithMany()
                        .HasForeignKey("WatchFolderId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CreatedBy");

                    b.Navigation("WatchDirectory");

                    b.Navigation("WatchFolder");
                });

            modelBuilder.Entity("Domain.Entities.CiEvent", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchDirectory", "SourceWatchDirectory")
                        .WithMany()
                        .HasForeignKey("SourceWatchDirectoryId")
                        .OnDelete(DeleteBehavior.NoAction);

                    b.HasOne("Domain.Entities.WatchDirectory", "TargetWatchDirectory")
                        .WithMany()
                        .HasForeignKey("TargetWatchDirectoryId")
                        .OnDelete(DeleteBehavior.NoAction);

                    b.HasOne("Domain.Entities.WatchDirectory", "WatchDirectory")
                        .WithMany()
                        .HasForeignKey("WatchDirectoryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchFile", "WatchFile")
                        .WithMany()
                        .HasForeignKey("WatchFileId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CreatedBy");

                    b.Navigation("SourceWatchDirectory");

                    b.Navigation("TargetWatchDirectory");

                    b.Navigation("WatchDirectory");

                    b.Navigation("WatchFile");
                });

            modelBuilder.Entity("Domain.Entities.FilePart", b =>
                {
                    b.HasOne("Domain.Entities.BatchTransfer", "Batch")
                        .WithMany()
                        .HasForeignKey("BatchId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.BatchItem", "BatchItem")
                        .WithMany("CompletedParts")
                        .HasForeignKey("BatchItemId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Batch");

                    b.Navigation("BatchItem");

                    b.Navigation("CreatedBy");
                });

            modelBuilder.Entity("Domain.Entities.LocalFsEvent", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchFolder", "WatchFolder")
                        .WithMany()
                        .HasForeignKey("WatchFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CreatedBy");

                    b.Navigation("WatchFolder");
                });

            modelBuilder.Entity("Domain.Entities.WatchAuditEntry", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchFolder", "WatchFolder")
                        .WithMany()
                        .HasForeignKey("WatchFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CreatedBy");

                    b.Navigation("WatchFolder");
                });

            modelBuilder.Entity("Domain.Entities.WatchDirectory", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchDirectory", "ParentWatchDirectory")
                        .WithMany("SubDirectories")
                        .HasForeignKey("ParentWatchDirectoryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Domain.Entities.WatchFolder", "WatchFolder")
                        .WithMany()
                        .HasForeignKey("WatchFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CreatedBy");

                    b.Navigation("ParentWatchDirectory");

                    b.Navigation("WatchFolder");
                });

            modelBuilder.Entity("Domain.Entities.WatchFile", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchDirectory", "WatchDirectory")
                        .WithMany("WatchFiles")
                        .HasForeignKey("WatchDirectoryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CreatedBy");

                    b.Navigation("WatchDirectory");
                });

            modelBuilder.Entity("Domain.Entities.WatchFolder", b =>
                {
                    b.HasOne("Domain.Entities.User", "CreatedBy")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Domain.Entities.WatchDirectory", "RootDirectory")
                        .WithOne()
                        .HasForeignKey("Domain.Entities.WatchFolder", "RootDirectoryId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CreatedBy");

                    b.Navigation("RootDirectory");
                });

            modelBuilder.Entity("Domain.Entities.BatchItem", b =>
                {
                    b.Navigation("Children");

                    b.Navigation("CompletedParts");
                });

            modelBuilder.Entity("Domain.Entities.BatchTransfer", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("Domain.Entities.WatchDirectory", b =>
                {
                    b.Navigation("SubDirectories");

                    b.Navigation("WatchFiles");
                });
#pragma warning restore 612, 618
        }
    }
}
