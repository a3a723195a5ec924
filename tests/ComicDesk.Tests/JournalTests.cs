/*
 * Tests the poke journal, which keeps the last poke day and the poke day before it in
 * poke-memory.txt, newest first. GuardedToday is true when either recorded day is the day before
 * the clock's today. Each test gets its own temp folder and builds Journal instances over it with
 * a fixed clock. It then reads the files they leave behind to check writing, backups and the
 * fallback to older files.
 */
using System;
using System.IO;
using Xunit;

namespace ComicDesk.Tests {
    public class JournalTests : IDisposable {
        /// <summary>
        /// The folder is unique to each test class instance, and xUnit builds one instance per
        /// test, so tests never share files; Dispose removes the folder with everything in it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ComicDeskJournal-" + Guid.NewGuid().ToString("N"));

        public void Dispose() {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>Local noon of a day, as the UTC clock the journal reads.</summary>
        private static Func<DateTime> Day(int day) {
            // Noon keeps the local calendar day unchanged through the round trip via UTC in any
            // time zone, so Day(11) stays the 11th for the journal.
            return () => new DateTime(2026, 3, day, 12, 0, 0, DateTimeKind.Local).ToUniversalTime();
        }

        private string Memory { get { return Path.Combine(folder, "poke-memory.txt"); } }

        [Fact]
        public void Guarded_the_day_after_a_poke_and_not_two_days_later() {
            Journal journal = new Journal(folder, Day(10));
            journal.MarkPoked();
            Assert.False(journal.GuardedToday);
            // A poke recorded on day 10 guards day 11 only; day 12 is two days on and is not
            // guarded.
            Assert.True(new Journal(folder, Day(11)).GuardedToday);
            Assert.False(new Journal(folder, Day(12)).GuardedToday);
            // Poked on the 11th too: the 12th still remembers yesterday's poke.
            new Journal(folder, Day(11)).MarkPoked();
            Assert.True(new Journal(folder, Day(12)).GuardedToday);
            // The newest day comes first, each day on its own line with a trailing newline.
            Assert.Equal("2026-03-11\n2026-03-10\n", File.ReadAllText(Memory));
        }

        [Fact]
        public void Writes_once_a_day_and_keeps_the_old_file_as_backup() {
            Journal journal = new Journal(folder, Day(10));
            journal.MarkPoked();
            // Backdating the file shows whether the second same-day poke rewrites it: an unchanged
            // time means it did not.
            File.SetLastWriteTimeUtc(Memory, new DateTime(2000, 1, 1));
            journal.MarkPoked();
            Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTimeUtc(Memory));
            new Journal(folder, Day(11)).MarkPoked();
            // The day-11 poke moved the day-10 file aside as the backup; its empty second line
            // means no earlier poke was recorded.
            Assert.Equal("2026-03-10\n\n", File.ReadAllText(Memory + ".bak"));
        }

        [Fact]
        public void Reads_the_backup_then_the_legacy_journal_and_its_backup() {
            Directory.CreateDirectory(folder);
            // A main file with no readable day falls back to its .bak, whose day 10 guards day 11.
            File.WriteAllText(Memory, "not a day\n\n");
            File.WriteAllText(Memory + ".bak", "2026-03-10\n\n");
            Assert.True(new Journal(folder, Day(11)).GuardedToday);

            File.Delete(Memory + ".bak");
            string legacy = Path.Combine(folder, "journal.xml");
            // With no usable memory file or backup, the legacy XML is read; unknown elements are
            // skipped, and a PreviousPokeDay of 10 guards day 11 even though PokeDay is older.
            File.WriteAllText(legacy, "<DesktopJournal><Other/><PokeDay>2026-03-09</PokeDay><PreviousPokeDay>2026-03-10</PreviousPokeDay></DesktopJournal>");
            Assert.True(new Journal(folder, Day(11)).GuardedToday);

            File.WriteAllText(legacy, "<!DOCTYPE x><DesktopJournal/>");
            // When the legacy file gives nothing usable, its own .bak supplies the day; once that
            // is deleted too, nothing is known and day 11 is not guarded.
            File.WriteAllText(legacy + ".bak", "<DesktopJournal><PokeDay>2026-03-10</PokeDay></DesktopJournal>");
            Assert.True(new Journal(folder, Day(11)).GuardedToday);
            File.Delete(legacy + ".bak");
            Assert.False(new Journal(folder, Day(11)).GuardedToday);
        }

        [Fact]
        public void A_poke_over_an_unreadable_file_leaves_the_good_backup() {
            Directory.CreateDirectory(folder);
            // The extra line makes this file unreadable even though its first line names today.
            File.WriteAllText(Memory, "2026-03-10\n\nextra line\n");
            File.WriteAllText(Memory + ".bak", "2026-03-09\n\n");
            new Journal(folder, Day(10)).MarkPoked();
            // The bad file is not rotated over the good backup, and the new memory takes day 9
            // from that backup as the previous poke.
            Assert.Equal("2026-03-09\n\n", File.ReadAllText(Memory + ".bak"));
            Assert.Equal("2026-03-10\n2026-03-09\n", File.ReadAllText(Memory));
        }
    }
}
