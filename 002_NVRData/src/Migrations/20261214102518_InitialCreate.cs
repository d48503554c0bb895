/*
 * Builds the whole SQLite schema from nothing. Up creates seven tables and their indexes, and Down
 * drops them again. Cameras is the parent of RecordingClips, RecordingSettings and MotionEvents,
 * each of which points at it through CameraId with cascade delete, and MotionEvents also points at
 * RecordingClips. For that reason Up creates parents before children. Columns use SQLite's storage
 * classes: bools and numeric codes are INTEGER, while strings and DateTimeOffset values are TEXT.
 * EF Core runs Up when Database.Migrate finds this migration not yet applied, and then records it
 * in its migrations history table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NVR.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table is keyed on an INTEGER Id annotated Sqlite:Autoincrement. That makes
            // SQLite emit AUTOINCREMENT, so an Id freed by a delete is not handed out again. In
            // this table every flag is a non-null INTEGER holding 0 or 1, and only the TEXT
            // columns may be null.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MediaRootFolder = table.Column<string>(type: "TEXT", nullable: true),
                    AutoStartEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    DashboardSlotCameraIds = table.Column<string>(type: "TEXT", nullable: true),
                    OpenFullScreenOnStartup = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultGridLayout = table.Column<int>(type: "INTEGER", nullable: false),
                    MinimizeToTrayOnClose = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutoLoadCameraFeedsOnStartup = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // Only Name, Host, Username and EncryptedPassword are required strings. Profile token,
            // stream URI, manufacturer, model, last test message and LastTestedAt are nullable, so
            // a camera row can be saved without them.
            migrationBuilder.CreateTable(
                name: "Cameras",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    EncryptedPassword = table.Column<string>(type: "TEXT", nullable: false),
                    OnvifPort = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OnvifProfileToken = table.Column<string>(type: "TEXT", nullable: true),
                    StreamUri = table.Column<string>(type: "TEXT", nullable: true),
                    Manufacturer = table.Column<string>(type: "TEXT", nullable: true),
                    Model = table.Column<string>(type: "TEXT", nullable: true),
                    SupportsOnvifEvents = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastTestResult = table.Column<int>(type: "INTEGER", nullable: false),
                    LastTestFailureStage = table.Column<int>(type: "INTEGER", nullable: false),
                    LastTestMessage = table.Column<string>(type: "TEXT", nullable: true),
                    LastTestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cameras", x => x.Id);
                });

            // EncryptedJwtSigningKey may be null. App.StartRemoteAccessAsync fills it and saves
            // the row the first time remote access starts while it is empty.
            migrationBuilder.CreateTable(
                name: "RemoteAccessSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    CertificatePath = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedJwtSigningKey = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemoteAccessSettings", x => x.Id);
                });

            // Role holds the integer value of the Role enum, so renumbering or reordering Role's
            // members changes what existing rows mean.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastLoginAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // EndTime is nullable, so a clip row can exist without an end. FileSizeBytes is a long
            // and SQLite stores it as a 64-bit INTEGER, so sizes above 2,147,483,647 bytes (the
            // int limit) still fit.
            migrationBuilder.CreateTable(
                name: "RecordingClips",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CameraId = table.Column<int>(type: "INTEGER", nullable: false),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    StartTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EndTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    TriggerType = table.Column<int>(type: "INTEGER", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingClips", x => x.Id);
                    // Deleting a camera row deletes its clips in the database as well.
                    table.ForeignKey(
                        name: "FK_RecordingClips_Cameras_CameraId",
                        column: x => x.CameraId,
                        principalTable: "Cameras",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one camera's recording options. RetentionDays is the only nullable one, while
            // Mode, MotionSource, durations and sensitivity always carry a value.
            migrationBuilder.CreateTable(
                name: "RecordingSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CameraId = table.Column<int>(type: "INTEGER", nullable: false),
                    Mode = table.Column<int>(type: "INTEGER", nullable: false),
                    MotionSource = table.Column<int>(type: "INTEGER", nullable: false),
                    SegmentDurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    PostRollSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    MotionSensitivity = table.Column<int>(type: "INTEGER", nullable: false),
                    RetentionDays = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingSettings", x => x.Id);
                    // Cascade again: a camera's settings row goes with the camera.
                    table.ForeignKey(
                        name: "FK_RecordingSettings_Cameras_CameraId",
                        column: x => x.CameraId,
                        principalTable: "Cameras",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RecordingClipId is nullable, so a motion event can be stored with no clip attached.
            migrationBuilder.CreateTable(
                name: "MotionEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CameraId = table.Column<int>(type: "INTEGER", nullable: false),
                    DetectedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    RecordingClipId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MotionEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MotionEvents_Cameras_CameraId",
                        column: x => x.CameraId,
                        principalTable: "Cameras",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Unlike the camera link, deleting a clip keeps its motion events and only
                    // sets their RecordingClipId to null.
                    table.ForeignKey(
                        name: "FK_MotionEvents_RecordingClips_RecordingClipId",
                        column: x => x.RecordingClipId,
                        principalTable: "RecordingClips",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each foreign-key column gets an index, so lookups by camera or clip, and the cascade
            // and set-null updates, need not scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_MotionEvents_CameraId",
                table: "MotionEvents",
                column: "CameraId");

            migrationBuilder.CreateIndex(
                name: "IX_MotionEvents_RecordingClipId",
                table: "MotionEvents",
                column: "RecordingClipId");

            migrationBuilder.CreateIndex(
                name: "IX_RecordingClips_CameraId",
                table: "RecordingClips",
                column: "CameraId");

            // Unique, so each camera has at most one RecordingSettings row; inserting a second row
            // with the same CameraId fails.
            migrationBuilder.CreateIndex(
                name: "IX_RecordingSettings_CameraId",
                table: "RecordingSettings",
                column: "CameraId",
                unique: true);

            // Unique usernames are enforced by the database itself. SQLite's default BINARY
            // collation compares case-sensitively, so "admin" and "Admin" can both exist.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AppSettings, RemoteAccessSettings and Users have no relations, so where they are
            // dropped does not matter.
            migrationBuilder.DropTable(
                name: "AppSettings");

            // Children go before their parents: MotionEvents first, because it references both
            // RecordingClips and Cameras.
            migrationBuilder.DropTable(
                name: "MotionEvents");

            migrationBuilder.DropTable(
                name: "RecordingSettings");

            migrationBuilder.DropTable(
                name: "RemoteAccessSettings");

            migrationBuilder.DropTable(
                name: "Users");

            // RecordingClips is dropped only after MotionEvents, which points at it, is gone.
            migrationBuilder.DropTable(
                name: "RecordingClips");

            // Cameras is dropped last, since every other table with a foreign key references it.
            migrationBuilder.DropTable(
                name: "Cameras");
        }
    }
}
