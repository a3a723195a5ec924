/*
 * Holds two independent pieces of a desktop pet: a fixed table of visit stories and a small
 * journal of the days the pet was poked. Each story is built by the Beat helper, which turns a
 * compact argument order into ComicFrame constructor calls, and Find looks up a story by its id.
 * Journal keeps the last two poke days in memory, loading them at construction from the current
 * text file, its backup, or an older XML journal and its backup, in that order. MarkPoked writes
 * at most once per local day through a temporary file, and GuardedToday answers from the in-memory
 * days under the same lock.
 */
using System;
using System.IO;

namespace ComicDesk
{
    internal static class ComicStories
    {
        /// <summary>
        /// Only the "cafe" story passes a second figure and two follow-up beat arrays; every other
        /// story passes null for all three.
        /// </summary>
        internal static readonly ComicStory[] All =
        {
            new ComicStory(
                "scarf", "围巾落在谁肩上", "围巾男来访", "scarf",
                "《完蛋！我被畜生包围了！？》PDF 第3页画了男主受惊和他戴上围巾的两个画格。让座与递围巾是桌宠续写。",
                new[]
                {
                    Beat(2.0, "glance", "peek", null, null, null, null, "idle", null, false),
                    Beat(2.8, "surprise", "glance", "hero", "你谁啊！！"),
                    Beat(2.5, "reach", "offer", "primary", "围巾。接着。", null, "scarf", "idle", null, false),
                    Beat(3.0, "peek", "smile", "hero", "……还挺暖的。", "scarf", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.5, "glance", "walk", "hero", "又是你。", null, "scarf"),
                    Beat(2.6, "offer", "perch", "hero", "坐这儿，给你留的。", null, "scarf"),
                    Beat(2.7, "reach", "offer", "primary", "那这半边归你。", null, "scarf", "idle", null, false),
                    Beat(3.0, "perch", "perch", "hero", "嗯，够暖。", "scarf", null, "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "rain", "一场小雨", "赤壁二世来访，童年场景可拖近躲雨", "cat",
                "《完蛋！我被畜生爱上了！？》PDF 第4页画了长条猫形角色弓身挡雨，男主坐在它身下。《青稞糕县》第8页合影标注赤壁二世。童年漏雨、拖近躲好与成人擦猫耳是桌宠续写。",
                new[]
                {
                    Beat(2.5, "surprise", "hop", "hero", "咦，下雨了！", "rain", null, "idle", null, false),
                    Beat(2.5, "duck", "reach", "hero", "还淋着呢，拉我靠近一点！", "rain", "shelter", "idle", null, true),
                    Beat(2.6, "duck", "offer", "primary", "再挤挤，耳朵也进来。", null, "shelter", "idle", null, false),
                    Beat(3.0, "smile", "peek", "hero", "这下，两个人都干了。", null, "shelter", "idle", null, false)
                },
                new[]
                {
                    Beat(2.5, "glance", "walk", "hero", "才一滴……", "rain", null, "idle", null, false),
                    Beat(2.8, "duck", "offer", "hero", "你把雨都挡住了。", null, "shelter", "idle", null, false),
                    Beat(2.6, "reach", "duck", "hero", "别动，耳朵上还有一滴。"),
                    Beat(2.7, "smile", "hop", "primary", "这只也擦一下。")
                },
                null, null, null),
            new ComicStory(
                "cafe", "咖啡馆未完待续", "李玉、好好来访，下次接着聊", "liyu",
                "《完蛋！我被畜生包围了！？》PDF 第5页左栏画了李玉和拿杯喝饮料的好好，也画了男主道别。下次接话是桌宠续写。",
                new[]
                {
                    Beat(2.5, "perch", "glance", "hero", "那条围巾，差点把我裹成个球！", null, null, "sip", "cup"),
                    Beat(2.8, "surprise", "peek", "primary", "然后呢？", null, null, "sip", "cup"),
                    Beat(3.0, "wave", "wave", "hero", "我得走啦！下回从围巾讲起！", null, null, "wave", "cup")
                },
                new[]
                {
                    Beat(2.7, "perch", "glance", "hero", "那天我一睁眼，他就在床边。", null, null, "sip", "cup"),
                    Beat(2.7, "think", "peek", "secondary", "你当时说了什么？", null, null, "glance", "cup"),
                    Beat(3.0, "wave", "wave", "hero", "这句留到下次。", null, null, "smile", "cup")
                },
                "hao",
                new[]
                {
                    Beat(2.7, "peek", "point", "primary", "上次讲到你被围巾裹住了！", null, null, "sip", "cup"),
                    Beat(2.8, "surprise", "smile", "hero", "我先从里面露出一只眼睛……", "scarf", null, "peek", "cup"),
                    Beat(2.8, "glance", "smile", "secondary", "另一只眼睛呢？", "scarf", null, "glance", "cup"),
                    Beat(2.8, "peek", "wave", "hero", "在这儿！", null, null, "smile", "cup")
                },
                new[]
                {
                    Beat(2.7, "glance", "perch", "secondary", "上次欠我们一句话。", null, null, "glance", "cup"),
                    Beat(2.8, "surprise", "peek", "hero", "我喊的是……你谁啊！！", null, null, "sip", "cup"),
                    Beat(2.9, "smile", "smile", "primary", "这回总算听到结尾了。", null, null, "smile", "cup"),
                    Beat(2.5, "wave", "wave", "primary", "慢走喔！", null, null, "wave", "cup")
                }),
            new ComicStory(
                "map", "地图朝哪边", "蓝外套眼镜青年来访", "glasses",
                "地点取自《青稞糕县》第2页县地图，问路情节是桌宠新编。",
                new[]
                {
                    Beat(2.4, "peek", "offer", "hero", "我找到湖啦！", null, "map", "idle", null, false),
                    Beat(2.8, "point", "think", "primary", "你指的是我按住地图的手。", null, "map", "idle", null, false),
                    Beat(3.0, "point", "smile", "hero", "嘿嘿，这回是蓝色的那个。", "map", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.7, "think", "offer", "hero", "借我看看，还是那张县地图？", null, "map", "idle", null, false),
                    Beat(2.8, "point", "glance", "hero", "沿着桥走，能看见湖。", "map", null, "idle", null, false),
                    Beat(2.8, "walk", "point", "primary", "这次你来带路。", "map", null, "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "goggles", "借我看一眼", "护目镜女孩来访", "goggles",
                "护目镜取自《青稞糕县》第3、4、8页角色设定。镜片映出男主刘海和借戴情节是桌宠新编。",
                new[]
                {
                    Beat(2.5, "peek", "offer", "hero", "借我看一眼？", null, "goggles", "idle", null, false),
                    Beat(2.7, "surprise", "point", "hero", "镜片上有一撮金毛！", null, "goggles-reflection", "idle", null, false),
                    Beat(2.9, "reach", "smile", "primary", "摸摸你的额头。", null, "goggles-reflection", "idle", null, false),
                    Beat(2.6, "smile", "glance", "hero", "嘿，是我的刘海。", null, "goggles-reflection", "idle", null, false)
                },
                new[]
                {
                    Beat(2.6, "reach", "offer", "primary", "帮我看看，擦干净了吗？", null, "goggles", "idle", null, false),
                    Beat(2.8, "peek", "glance", "hero", "干净。连我翘起来的刘海都看得清。", "goggles-reflection", null, "idle", null, false),
                    Beat(2.8, "offer", "smile", "primary", "这回认得它啦？", "goggles-reflection", null, "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "portrait", "倒数到三", "橙发高马尾女孩来访", "ponytail",
                "形象取自《青稞糕县》的角色设定与合影。合照倒数是桌宠新编。",
                new[]
                {
                    Beat(2.5, "peek", "point", "primary", "看镜头。一、二……", null, "camera", "idle", null, false),
                    Beat(2.5, "sneeze", "surprise", "hero", "阿嚏！", null, "camera", "idle", null, false),
                    Beat(2.7, "reach", "smile", "hero", "拍到了？我眼睛闭得好紧！", "photo", null, "idle", null, false),
                    Beat(2.6, "smile", "wave", "primary", "我要留着这张。", "photo", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.7, "reach", "offer", "hero", "定时开好了，今天你也入镜。", null, "camera", "idle", null, false),
                    Beat(2.7, "point", "peek", "hero", "三、二……", "camera", null, "idle", null, false),
                    Beat(2.5, "sneeze", "smile", "hero", "阿嚏！", "camera", null, "idle", null, false),
                    Beat(2.9, "surprise", "offer", "primary", "快门早了一秒。瞧，两双眼都睁着。", null, "photo", "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "butterfly", "花夹上的蝴蝶", "金发花夹女孩来访", "flower",
                "花形发夹取自《青稞糕县》第8页合影。蝴蝶是桌宠新编。",
                new[]
                {
                    Beat(2.5, "peek", "glance", "hero", "你的花夹会飞！", null, "butterfly", "idle", null, false),
                    Beat(2.5, "hop", "point", "primary", "往你那边飞了！", "butterfly", null, "idle", null, false),
                    Beat(2.8, "surprise", "smile", "hero", "它把我的鼻尖当花了。", "butterfly", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.7, "glance", "peek", "hero", "等一下，有客人来赏花。", null, "butterfly", "idle", null, false),
                    Beat(2.7, "offer", "smile", "hero", "让它在我手上歇一会儿。", "butterfly", null, "idle", null, false),
                    Beat(2.9, "wave", "wave", "primary", "飞走啦。明天还回来吗？", null, null, "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "plane", "纸飞机落在哪", "栗发蓝衣女孩来访", "chestnut",
                "形象取自《青稞糕县》第8页合影，纸飞机是桌宠新编。",
                new[]
                {
                    Beat(2.4, "reach", "offer", "primary", "机长，准备起飞！", null, "plane", "idle", null, false),
                    Beat(2.6, "hop", "point", "hero", "咻——飞得比我还高！", "plane", null, "idle", null, false),
                    Beat(2.9, "duck", "smile", "hero", "怎么绕回我这儿啦？", "plane", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.8, "think", "offer", "hero", "这边机翼，压平一点。", null, "plane", "idle", null, false),
                    Beat(2.6, "offer", "reach", "hero", "试飞一次，交给你。", "plane", null, "idle", null, false),
                    Beat(2.9, "point", "wave", "primary", "这趟飞得很稳。", null, "plane", "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "cookie", "最后一块饼干", "饼干男来访", "cookie",
                "饼干头形象取自《青稞糕县》第8页合影，分享点心是桌宠新编。",
                new[]
                {
                    Beat(2.6, "peek", "offer", "primary", "给你留了一块。", null, "cookie", "idle", null, false),
                    Beat(2.7, "glance", "surprise", "hero", "这块……是从你头上掉的？", "cookie", null, "idle", null, false),
                    Beat(2.9, "smile", "point", "primary", "从饼干盒里拿的！", "cookie", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.7, "offer", "glance", "hero", "今天该我请了。", "cookie", null, "idle", null, false),
                    Beat(2.6, "reach", "offer", "primary", "只剩一块？那分着吃。", null, "cookie", "idle", null, false),
                    Beat(2.9, "smile", "smile", "hero", "有巧克力豆的半块归你。", null, "cookie", "idle", null, false)
                },
                null, null, null),
            new ComicStory(
                "album", "老合照的角落", "政男来访", "book",
                "照片所指的是《青稞糕县》第8页十二位角色合影，翻相片时的对话是桌宠新编。",
                new[]
                {
                    Beat(2.6, "peek", "offer", "hero", "找到我啦！白衣服，正中间！", null, "photo", "idle", null, false),
                    Beat(2.6, "point", "peek", "hero", "上面这颗星是你，对吧？", "photo", null, "idle", null, false),
                    Beat(2.8, "smile", "wave", "primary", "被你认出来了。", "photo", null, "idle", null, false)
                },
                new[]
                {
                    Beat(2.8, "reach", "offer", "primary", "还记得这张合照吗？", null, "photo", "idle", null, false),
                    Beat(2.8, "point", "glance", "hero", "记得。那会儿我就站在这儿。", "photo", null, "idle", null, false),
                    Beat(3.0, "offer", "smile", "hero", "留个位置，下次再拍一张。", "photo", null, "idle", null, false)
                },
                null, null, null)
        };

        /// <summary>
        /// Puts speaker and text straight after the two poses so the table reads as poses, then
        /// line, then props; ComicFrame takes second pose, the three props, speaker, text and wait
        /// flag in a different order. Omitted trailing arguments mean no props, a second pose of
        /// "idle" and no wait, so Beat(2.8, "surprise", "glance", "hero", text) equals Beat(2.8,
        /// "surprise", "glance", "hero", text, null, null, "idle", null, false).
        /// </summary>
        static ComicFrame Beat(double seconds, string hero, string guest, string speaker, string text,
            string heroProp = null, string guestProp = null, string second = "idle", string secondProp = null,
            bool waitForApproach = false)
        {
            return new ComicFrame(seconds, hero, guest, second, heroProp, guestProp, secondProp, speaker, text,
                waitForApproach);
        }

        /// <summary>
        /// Compares ids ordinally, so case and culture matter, and returns the first match in All
        /// or null when no story has that id.
        /// </summary>
        internal static ComicStory Find(string id)
        {
            return Array.Find(All, story => string.Equals(story.Id, id, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Stores the latest poke day and the one before it as local calendar dates, persisted in a
    /// two-line text file next to an optional backup.
    /// </summary>
    public sealed class Journal
    {
        private const string DateFormat = "yyyy-MM-dd";
        private readonly string file;
        private readonly Func<DateTime> utcNow;
        /// <summary>
        /// Every read or write of the date fields and files happens under this lock, so MarkPoked
        /// and GuardedToday can be called from different threads.
        /// </summary>
        private readonly object gate = new object();
        private DateTime? lastDay;
        private DateTime? previousDay;
        /// <summary>
        /// True only when the main file itself was last read or written successfully; loading from
        /// a backup or the legacy journal leaves it false.
        /// </summary>
        private bool currentFileValid;

        public Journal(string rootFolder)
            : this(rootFolder, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// The clock is expected to return UTC, because each use converts it with ToLocalTime
        /// before taking the date.
        /// </summary>
        internal Journal(string rootFolder, Func<DateTime> clock)
        {
            string root = Path.GetFullPath(rootFolder);
            utcNow = clock;
            file = Path.Combine(root, "poke-memory.txt");
            // TryReadDates changes lastDay and previousDay only when it succeeds, so a failed
            // attempt leaves the next fallback free to fill them.
            currentFileValid = TryReadDates(file, legacy: false);
            // Reading the backup can supply the dates but still returns before the legacy journal
            // is tried and keeps currentFileValid false.
            if (currentFileValid || TryReadDates(file + ".bak", legacy: false))
            {
                return;
            }
            string old = Path.Combine(root, "journal.xml");
            // The legacy journal and its backup are tried only when neither text file could be
            // read; if all four fail, both days stay null.
            if (!TryReadDates(old, legacy: true))
            {
                TryReadDates(old + ".bak", legacy: true);
            }
        }

        public bool GuardedToday
        {
            get
            {
                lock (gate)
                {
                    // The comparison is against yesterday, not today: if the local date is day D,
                    // this is D-1, and the property is true when either stored day equals it.
                    // After pokes on D-1 and D, lastDay is D and previousDay is D-1, so it holds;
                    // after pokes on D and D-2 only, it is false.
                    DateTime previousCalendarDay = utcNow().ToLocalTime().Date.AddDays(-1);
                    return lastDay == previousCalendarDay || previousDay == previousCalendarDay;
                }
            }
        }

        public void MarkPoked()
        {
            lock (gate)
            {
                DateTime today = utcNow().ToLocalTime().Date;
                // A main file that was unreadable before is read again so a now-valid file can
                // refresh the dates and be backed up by the replace below.
                if (!currentFileValid)
                {
                    currentFileValid = TryReadDates(file, legacy: false);
                }
                // Repeated pokes on one local day return here without touching the file or the
                // fields.
                if (lastDay == today)
                {
                    return;
                }
                // The root folder may not exist yet on the first poke.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // A fresh GUID per call gives a unique name that CreateNew will not collide with,
                // even if an earlier temporary was left behind.
                string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    string previous = lastDay.HasValue ? lastDay.Value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) : "";
                    // The content is today, a newline, the old lastDay or an empty string, and a
                    // newline; ten characters per date keeps it far below the 64-byte limit
                    // TryReadDates enforces.
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(today.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) + "\n" + previous + "\n");
                    using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        // Flushing to disk before the swap means the file that replaces the
                        // journal already holds its full content.
                        stream.Flush(true);
                    }
                    if (File.Exists(file))
                    {
                        // The old file becomes the backup only when it was known to be valid; with
                        // null it is discarded, so an unreadable main file never overwrites a good
                        // backup.
                        File.Replace(temporary, file, currentFileValid ? file + ".bak" : null);
                    }
                    else
                    {
                        File.Move(temporary, file);
                    }
                    // The in-memory days shift only after the file step succeeded; if writing,
                    // replacing or moving throws, the exception reaches the caller and the fields
                    // keep their old values.
                    previousDay = lastDay;
                    lastDay = today;
                    currentFileValid = true;
                }
                finally
                {
                    // After a successful replace or move the temporary no longer exists, so this
                    // only removes leftovers from a failed write; delete errors are swallowed so
                    // they cannot hide the original exception.
                    try { File.Delete(temporary); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Blank or whitespace input means no day; any other text must match yyyy-MM-dd exactly
        /// after trimming, otherwise ParseExact throws FormatException, which TryReadDates catches.
        /// </summary>
        private static DateTime? ParseDay(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            return DateTime.ParseExact(
                input.Trim(), DateFormat, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None);
        }

        /// <summary>
        /// Returns true and overwrites both day fields only when the whole file is accepted; a
        /// missing file, a file open elsewhere without sharing, a bad date or malformed XML all
        /// give false with the fields untouched.
        /// </summary>
        private bool TryReadDates(string path, bool legacy)
        {
            try
            {
                // Sharing read, write and delete lets the file be opened while another handle is
                // writing or replacing it.
                using (FileStream stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    DateTime? newDay = null;
                    DateTime? previousStored = null;
                    if (legacy)
                    {
                        // DTDs are refused and no resolver is set, so the parser never expands
                        // entities or fetches external resources.
                        System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings
                        {
                            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                            XmlResolver = null
                        };
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream, settings))
                        {
                            reader.MoveToContent();
                            if (!reader.IsStartElement("DesktopJournal"))
                            {
                                return false;
                            }
                            // The empty flag must be taken before ReadStartElement, because a
                            // self-closing root has no end element to read.
                            bool empty = reader.IsEmptyElement;
                            reader.ReadStartElement();
                            if (!empty)
                            {
                                // Each PokeDay or PreviousPokeDay child is parsed, and a later
                                // duplicate overwrites an earlier one; unknown elements are
                                // skipped, and a child holding nested elements makes
                                // ReadElementContentAsString throw XmlException.
                                while (reader.MoveToContent() == System.Xml.XmlNodeType.Element)
                                {
                                    if (reader.IsStartElement("PokeDay"))
                                    {
                                        newDay = ParseDay(reader.ReadElementContentAsString());
                                    }
                                    else if (reader.IsStartElement("PreviousPokeDay"))
                                    {
                                        previousStored = ParseDay(reader.ReadElementContentAsString());
                                    }
                                    else
                                    {
                                        reader.Skip();
                                    }
                                }
                                reader.ReadEndElement();
                            }
                            // After the root only whitespace, comments or processing instructions
                            // may follow; any further element rejects the file. An empty root
                            // element is accepted with both days null.
                            if (reader.MoveToContent() != System.Xml.XmlNodeType.None)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Anything over 64 bytes cannot be a file MarkPoked wrote, so it is
                        // rejected before reading.
                        if (stream.Length > 64L)
                        {
                            return false;
                        }
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            newDay = ParseDay(reader.ReadLine());
                            string previousText = reader.ReadLine();
                            // The first line must be a date, the second line must exist but may be
                            // empty, and nothing may follow it; the trailing newline MarkPoked
                            // writes ends the second line, so the third ReadLine returns null.
                            if (!newDay.HasValue || previousText == null || reader.ReadLine() != null)
                            {
                                return false;
                            }
                            // An empty second line means there was no earlier poke and yields
                            // null.
                            previousStored = ParseDay(previousText);
                        }
                    }
                    lastDay = newDay;
                    previousDay = previousStored;
                    return true;
                }
            }
            catch (IOException)
            {
                // Covers a missing file or folder as well as files locked or unreadable.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (FormatException)
            {
                // Raised by ParseDay when a date has the wrong form.
                return false;
            }
            catch (System.Xml.XmlException)
            {
                // Raised for malformed XML, a refused DTD, or child content that is not plain
                // text.
                return false;
            }
        }
    }
}
