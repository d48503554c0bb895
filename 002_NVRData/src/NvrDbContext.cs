/*
 * Maps the NVR entities onto an Entity Framework Core model and sets how deletes spread: removing
 * a camera removes its recording settings, clips and motion events, while removing a clip only
 * clears the link from its motion events.
 */
using Microsoft.EntityFrameworkCore;
using NVR.Core.Entities;

namespace NVR.Data;

public class NvrDbContext : DbContext
{
    public NvrDbContext(DbContextOptions<NvrDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<Camera> Cameras => Set<Camera>();
    public DbSet<RecordingSettings> RecordingSettings => Set<RecordingSettings>();
    public DbSet<AppSettings> AppSettings => Set<AppSettings>();
    public DbSet<RemoteAccessSettings> RemoteAccessSettings => Set<RemoteAccessSettings>();
    public DbSet<RecordingClip> RecordingClips => Set<RecordingClip>();
    public DbSet<MotionEvent> MotionEvents => Set<MotionEvent>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The unique index makes the database reject a second user with the same Username, so
        // lookups by name find at most one row.
        modelBuilder.Entity<User>(e => { e.HasIndex(u => u.Username).IsUnique(); });

        modelBuilder.Entity<Camera>(e =>
        {
            // Each camera has its own recording schedule that dies with it.
            e.HasOne(c => c.RecordingSettings)
                .WithOne(r => r.Camera)
                .HasForeignKey<RecordingSettings>(r => r.CameraId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RecordingClip>(e =>
        {
            // Camera has no clip collection, so WithMany() is empty; the clips are still deleted
            // along with their camera.
            e.HasOne(c => c.Camera).WithMany().HasForeignKey(c => c.CameraId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MotionEvent>(e =>
        {
            e.HasOne(m => m.Camera).WithMany().HasForeignKey(m => m.CameraId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(m => m.RecordingClip).WithMany().HasForeignKey(m => m.RecordingClipId).OnDelete(DeleteBehavior.SetNull);
        });
    }
}
