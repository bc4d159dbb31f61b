/*
 * Maps rolling video frame recordings into their own EF Core context with a single table, indexed
 * so frames can be found by feed, by role, by capture time, or by feed and frame type within a
 * time range.
 */
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Data
{
    /// <summary>
    /// Separate small database for rolling video frame recordings.
    /// Keeps writes off the main database.
    /// </summary>
    public class MediaDbContext : DbContext
    {
        public MediaDbContext(DbContextOptions<MediaDbContext> options) : base(options)
        {
        }

        public DbSet<VideoRecordingFrame> VideoRecordingFrames { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<VideoRecordingFrame>()
                .HasIndex(f => f.VideoFeedId);

            modelBuilder.Entity<VideoRecordingFrame>()
                .HasIndex(f => f.RoleId);

            modelBuilder.Entity<VideoRecordingFrame>()
                .HasIndex(f => f.CapturedAtUtc);

            // CapturedAtUtc comes last, so a query that matches feed and frame type exactly can
            // range-scan capture times.
            modelBuilder.Entity<VideoRecordingFrame>()
                .HasIndex(f => new { f.VideoFeedId, f.FrameType, f.CapturedAtUtc });
        }
    }
}
