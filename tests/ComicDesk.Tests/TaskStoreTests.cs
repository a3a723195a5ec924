/*
 * Exercises TaskStore, which keeps an ordered task list in tasks.xml inside a given folder and
 * saves it on each change. Tests change a store, then build a fresh TaskStore over the same folder
 * to prove the change reached disk. They also check how edits detect stale snapshots and how bad
 * text is refused. A damaged or inconsistent file must be reported through LoadError rather than
 * loaded in part.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ComicDesk.Tests {
    public class TaskStoreTests : IDisposable {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ComicDeskTasks-" + Guid.NewGuid().ToString("N"));

        public void Dispose() {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Projects titles in list order for whole-list comparisons.
        /// </summary>
        private string[] Titles(TaskStore store) { return store.Items.Select(task => task.Title).ToArray(); }

        [Fact]
        public void Add_move_complete_and_next_step_are_kept_in_tasks_xml() {
            TaskStore store = new TaskStore(folder);
            store.Add("  读第三章 ", "周五");
            store.Add("写报告", "");
            store.Add("交作业", "12-20");
            // Traced by position: the adds give A, B, C; moving C to 0 gives C, A, B; completing A
            // removes it, leaving C, B; AddNextStep then puts a next-step task for B at the top.
            store.Move(store.Items[2].Id, 0);
            store.Complete(store.Items[1].Id);
            store.AddNextStep("写报告", "打开作业说明");
            TaskStore reloaded = new TaskStore(folder);
            Assert.Equal(new[] { "下一步｜写报告：打开作业说明", "交作业", "写报告" }, Titles(reloaded));
            // The due text is kept exactly as given.
            Assert.Equal("12-20", reloaded.Items[1].Due);
            Assert.Null(reloaded.LoadError);
            // A position past the end is clamped to the last place.
            reloaded.Move(reloaded.Items[0].Id, 9);
            // Moving index 0 to 9 in a three-item list lands it at index 2.
            Assert.Equal("下一步｜写报告：打开作业说明", new TaskStore(folder).Items[2].Title);
        }

        [Fact]
        public void Edit_saves_reports_a_missing_task_and_refuses_a_conflict() {
            TaskStore store = new TaskStore(folder);
            store.Add("复习", "");
            PetTask snapshot = store.Items[0];
            // Edit is handed the task as the caller last saw it, which lets it tell a fresh edit
            // from one based on stale data.
            Assert.Equal(TaskEditResult.Saved, store.Edit(snapshot, "复习统计", "周一"));
            Assert.Equal("复习统计", new TaskStore(folder).Items[0].Title);
            // The same values again are already saved.
            Assert.Equal(TaskEditResult.Saved, store.Edit(snapshot, "复习统计", "周一"));
            // Another edit made from the stale snapshot would overwrite the first one.
            Assert.Equal(TaskEditResult.Conflict, store.Edit(snapshot, "复习概率", ""));
            // The refused edit left the saved title alone.
            Assert.Equal("复习统计", new TaskStore(folder).Items[0].Title);
            store.Complete(snapshot.Id);
            // Completing removes the task, so a later edit finds nothing to change.
            Assert.Equal(TaskEditResult.Missing, store.Edit(snapshot, "复习概率", ""));
            Assert.Empty(new TaskStore(folder).Items);
        }

        [Fact]
        public void Titles_xml_cannot_hold_are_refused() {
            TaskStore store = new TaskStore(folder);
            // Blank titles and control characters, which XML 1.0 cannot carry, are refused in the
            // title and the due text alike, and nothing is written.
            Assert.Throws<ArgumentException>(() => store.Add("   ", ""));
            Assert.Throws<ArgumentException>(() => store.Add("坏\u0001字", ""));
            Assert.Throws<ArgumentException>(() => store.Add("好", "坏\u0001"));
            Assert.Empty(new TaskStore(folder).Items);
        }

        [Fact]
        public void A_damaged_list_shows_its_backup_until_the_next_save() {
            TaskStore store = new TaskStore(folder);
            store.Add("第一条", "");
            store.Add("第二条", "");
            // The second save kept the first list as tasks.xml.bak.
            File.WriteAllText(Path.Combine(folder, "tasks.xml"), "<Tasks version='2'><Task>");
            TaskStore damaged = new TaskStore(folder);
            // The backup holds the list as it stood before the second add.
            Assert.Equal(new[] { "第一条" }, Titles(damaged));
            Assert.Contains("当前显示上次备份", damaged.LoadError);
            File.Delete(Path.Combine(folder, "tasks.xml.bak"));
            TaskStore unreadable = new TaskStore(folder);
            Assert.Empty(unreadable.Items);
            // With no backup the list is empty, and the error does not claim to show one.
            Assert.DoesNotContain("备份", unreadable.LoadError);
            // A save cannot build on a list it cannot read.
            Assert.Throws<IOException>(() => unreadable.Add("第三条", ""));
            File.Delete(Path.Combine(folder, "tasks.xml"));
            // Once the bad file is gone, a save succeeds and clears the load error.
            unreadable.Add("第三条", "");
            Assert.Null(unreadable.LoadError);
        }

        [Fact]
        public void A_repeated_id_rejects_the_whole_file() {
            Directory.CreateDirectory(folder);
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(folder, "tasks.xml"),
                "<Tasks version='1'><Task id='" + id + "' due=''>一</Task><Task id='" + id + "' due=''>二</Task></Tasks>");
            TaskStore store = new TaskStore(folder);
            // Neither task is loaded, not even the first; the whole file is rejected.
            Assert.Empty(store.Items);
            Assert.NotNull(store.LoadError);
        }
    }
}
