/*
 * Reads timed-signal definitions from signalmanager.xml beside the plugin DLL. Once a scenario is
 * created, it turns each definition into a TimedSignalManager that overrides one section's signal
 * index through a SignalPatch. On every Tick, each manager is handed the player's vehicle
 * location. It first advances a timer while the vehicle is between its start and end positions,
 * optionally drawing a countdown on a dynamic texture, and then picks the index its patched
 * section shows. ScenarioCreated has to run before Tick, because it fills the location manager and
 * the manager dictionary that Tick reads.
 */
using AtsEx.Extensions.SignalPatch;
using AtsEx.PluginHost.Plugins;
using BveTypes.ClassWrappers;
using BveTypes.ClassWrappers.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Zbx1425.DXDynamicTexture;

namespace TimedSignalController
{
    /// <summary>
    /// Runs as an AtsEx map plugin, so Tick is called every frame with the time elapsed since the
    /// previous frame.
    /// </summary>
    [PluginType(PluginType.MapPlugin)]
    public class SignalController : AssemblyPluginBase
    {
        //信号制御配置データを保持するクラス
        public class TimedSignalConfiguration
        {
            public int SectionID;
            public double StartPos;
            public double EndPos;
            /// <summary>
            /// A duration in seconds, since the manager compares it with a millisecond timer
            /// divided by 1000.
            /// </summary>
            public double SetValue;
            /// <summary>
            /// Each entry is the index shown when the occupied section is that many sections past
            /// SectionID, with the last entry covering every section further on.
            /// </summary>
            [XmlArray("signalAspectList"), XmlArrayItem("aspect")]
            public List<int> signalAspectList;
            /// <summary>
            /// Read as flat key/value pairs, where an even position holds a section ID and the next
            /// entry holds its index; for example 5, 2, 6, 3 becomes {5:2, 6:3}.
            /// </summary>
            [XmlArray("aspectAfterTimerExpired"), XmlArrayItem("value")]
            public List<int> aspectAfterTimerExpired;
            [XmlArray("aspectBeforeTimerStarted"), XmlArrayItem("value")]
            public List<int> aspectBeforeTimerStarted;
            /// <summary>
            /// -1 turns off the extra check against the previous section's signal, and only
            /// positive values enable it.
            /// </summary>
            public int PriorAspect = -1;
            public int PrevSectionAspect = -1;
            /// <summary>
            /// The countdown indicator is built only when both Structure and Texture are non-null.
            /// </summary>
            public string Structure;
            public string Texture;

            public TimedSignalConfiguration(int SectionID, double StartPos, double EndPos, double SetValue, List<int> signalAspectList, List<int> aspectAfterTimerExpired, List<int> aspectBeforeTimerStarted, int PriorAspect, int PrevSectionAspect, string Structure, string Texture)
            {
                this.SectionID = SectionID;
                this.StartPos = StartPos;
                this.EndPos = EndPos;
                this.SetValue = SetValue;
                this.signalAspectList = new List<int>(signalAspectList);
                this.aspectAfterTimerExpired = new List<int>(aspectAfterTimerExpired);
                this.aspectBeforeTimerStarted = new List<int>(aspectBeforeTimerStarted);
                this.PriorAspect = PriorAspect;
                this.PrevSectionAspect = PrevSectionAspect;
                this.Structure = Structure;
                this.Texture = Texture;
            }
            public TimedSignalConfiguration(int SectionID, double StartPos, double EndPos, double SetValue, List<int> signalAspectList, List<int> aspectAfterTimerExpired, List<int> aspectBeforeTimerStarted, int PriorAspect, int PrevSectionAspect)
            {
                this.SectionID = SectionID;
                this.StartPos = StartPos;
                this.EndPos = EndPos;
                this.SetValue = SetValue;
                this.signalAspectList = new List<int>(signalAspectList);
                this.aspectAfterTimerExpired = new List<int>(aspectAfterTimerExpired);
                this.aspectBeforeTimerStarted = new List<int>(aspectBeforeTimerStarted);
                this.PriorAspect = PriorAspect;
                this.PrevSectionAspect = PrevSectionAspect;
            }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor; it fills the public fields and
            /// attributed lists afterwards.
            /// </summary>
            public TimedSignalConfiguration()
            {
                
            }

        }

        //信号制御を管理するクラス
        public class TimedSignalManager
        {
            private int SectionID;
            private double StartPos;
            private double EndPos;
            private double SetValue;
            private List<int> signalAspectList; //タイマースタート前に表示する現示の配列
            private Dictionary<int, int> aspectAfterTimerExpired; //SectionIDごとのタイマー制御開始後に表示する現示辞書
            private Dictionary<int, int> aspectBeforeTimerStarted; //SectionIDごとのタイマー制御開始前の信号現示辞書
            private SectionManager SectionManager;
            private SignalPatch SignalPatch;

            private bool enterOnTimerSection; //制御区間に入ったかどうか
            private double sectionTimer; //制御区間用タイマー
            /// <summary>
            /// This is the value the SignalPatch returns, so it keeps its default 0 until
            /// setSignalAspect finds a matching section.
            /// </summary>
            private int SignalIndex; //SignalPatch設定用の現示参照用 ※消さないで
            private int PriorAspect = -1; //ほかの信号からも影響を受ける場合の現示
            private int PrevSectionAspect = -1; //直前にある信号現示情報

            //表示器用画像出力用のオーバーロード
            private TextureHandle TextureHandle;
            private GDIHelper GDIHelper;
            private Bitmap indicator_tx;
            private bool enableindicator;

            //テクスチャ指定なし
            public TimedSignalManager(int SectionID, double StartPos, double EndPos, double SetValue, List<int> signalAspectList, Dictionary<int, int> aspectAfterTimerExpired, Dictionary<int, int> aspectBeforeTimerStarted, int PriorAspect, int PrevSectionAspect, SectionManager SectionManager, ISignalPatchFactory signalPatchFactory)
            {
                this.SectionID = SectionID;
                this.StartPos = StartPos;
                this.EndPos = EndPos;
                this.SetValue = SetValue;
                this.signalAspectList = new List<int>(signalAspectList);
                this.aspectAfterTimerExpired = new Dictionary<int, int>(aspectAfterTimerExpired);
                this.aspectBeforeTimerStarted = new Dictionary<int, int>(aspectBeforeTimerStarted);
                this.PriorAspect = PriorAspect;
                this.PrevSectionAspect = PrevSectionAspect;
                this.SectionManager = SectionManager;

                // The lambda ignores the section's own computed index and reads SignalIndex at
                // each call, so assigning that field is what changes the shown aspect.
                this.SignalPatch = signalPatchFactory.Patch(
                    "SignalIndex",
                    SectionManager,
                    SectionManager.Sections[SectionID] as Section,
                    (int source) => SignalIndex
                    );

                enterOnTimerSection = false;
                sectionTimer = 0;
            }

            //テクスチャのオーバーロード
            public TimedSignalManager(int SectionID, double StartPos, double EndPos, double SetValue, List<int> signalAspectList, Dictionary<int, int> aspectAfterTimerExpired, Dictionary<int, int> aspectBeforeTimerStarted, int PriorAspect, int PrevSectionAspect, SectionManager SectionManager, ISignalPatchFactory signalPatchFactory, TextureHandle TextureHandle, Bitmap indicator_tx)
            {
                this.SectionID = SectionID;
                this.StartPos = StartPos;
                this.EndPos = EndPos;
                this.SetValue = SetValue;
                this.signalAspectList = new List<int>(signalAspectList);
                this.aspectAfterTimerExpired = new Dictionary<int, int>(aspectAfterTimerExpired);
                this.aspectBeforeTimerStarted = new Dictionary<int, int>(aspectBeforeTimerStarted);
                this.PriorAspect = PriorAspect;
                this.PrevSectionAspect = PrevSectionAspect;
                this.SectionManager = SectionManager;

                this.SignalPatch = signalPatchFactory.Patch(
                    "SignalIndex",
                    this.SectionManager,
                    this.SectionManager.Sections[this.SectionID] as Section,
                    (int source) => SignalIndex
                    );

                // Only this overload sets up the indicator; the other one leaves TextureHandle
                // null and enableindicator false.
                this.TextureHandle = TextureHandle;
                this.GDIHelper = new GDIHelper(this.TextureHandle.Width, this.TextureHandle.Height);
                this.indicator_tx = indicator_tx;

                enterOnTimerSection = false;
                sectionTimer = 0;
                enableindicator = true;
            }

            //TickResultの更新に合わせて制御を行う関数
            public void detectTrainPosition(double vehicleLoc, TimeSpan elapsed)
            {
                string indicator_message = "";

                // Both bounds are exclusive, so a vehicle exactly at StartPos or EndPos counts as
                // outside.
                if (StartPos < vehicleLoc && vehicleLoc < EndPos)
                {
                    // The first tick inside the range only zeroes the timer without adding
                    // elapsed, and in the code shown the flag is only ever set to true here.
                    if (!enterOnTimerSection)
                    {
                        enterOnTimerSection = true;
                        sectionTimer = 0;
                    }
                    else
                    {
                        sectionTimer += elapsed.TotalMilliseconds;
                    }

                    // The enableindicator test comes first, so managers without a texture never
                    // touch the null TextureHandle.
                    if (enableindicator == true && TextureHandle.HasEnoughTimePassed(10))
                    {
                        // The background image is reloaded from the DLL folder on each redraw and
                        // scaled to the size of the loaded texture bitmap.
                        using (Image indicator_bg = Image.FromFile(Path.Combine(dllParentPath, "indicator.png")))
                            GDIHelper.Graphics.DrawImage(indicator_bg, 0, 0, this.indicator_tx.Width, this.indicator_tx.Height);
                        if (sectionTimer < SetValue * 1000)
                        {
                            // Rounds the remaining seconds up; with SetValue 30 and a timer of
                            // 12500 ms this gives (int)(17.5)+1 = 18, and at 29500 ms it gives 1.
                            indicator_message = ((int)(SetValue - sectionTimer / 1000) + 1).ToString();
                        }
                        else
                        {
                            // Once the time has run out, only the background is drawn.
                            indicator_message = "";
                        }

                        using (Font indicator_font = new Font(SystemFonts.DefaultFont.FontFamily, 50, GraphicsUnit.Pixel))
                            GDIHelper.Graphics.DrawString(indicator_message
                                , indicator_font, Brushes.Red, 0, 0);
                        // Copies the drawn bitmap into the registered texture; outside the range
                        // nothing is redrawn, so the last image stays.
                        TextureHandle.Update(GDIHelper);
                    }
                }
            }

            public void setSignalAspect()
            {
                //直近の信号を参照する
                int NearSectionIndex = SectionManager.PreTrainSectionIndex;
                // Section 0 has no predecessor, so it compares against itself.
                int PrevSectionIndex = (SectionID > 0) ? SectionID - 1 : 0;
                int PrevSignalIndex = (SectionManager.Sections[PrevSectionIndex] as Section).CurrentSignalIndex;
                // With SectionID 5 and three entries, i=0 matches when the occupied section is 5,
                // i=1 matches at 6, and i=2 matches at 7 or beyond. The tests are exclusive, so at
                // most one entry assigns SignalIndex, and below 5 the previous value remains.
                for (int i = 0; i < signalAspectList.Count; i++)
                {
                    if (
                        (i < (signalAspectList.Count - 1)) ?
                            (NearSectionIndex == SectionID + i) :
                            (NearSectionIndex >= SectionID + i)
                        )
                    {
                        // aspectBeforeTimerStarted must contain a key for SectionID, or the lookup
                        // throws KeyNotFoundException.
                        if (signalAspectList[i] == aspectBeforeTimerStarted[SectionID])
                        {
                            // Uses the timer as it was advanced by detectTrainPosition earlier in
                            // the same Tick.
                            if (sectionTimer > (SetValue * 1000))
                            {
                                // After expiry, the after-timer index is used when no prior aspect
                                // is set, or when the previous section currently shows
                                // PrevSectionAspect.
                                if (PriorAspect < 0 || (PriorAspect > 0 && PrevSignalIndex == PrevSectionAspect))
                                {
                                    SignalIndex = aspectAfterTimerExpired[SectionID];
                                    // Skips the fallback below so the after-timer index is not
                                    // overwritten.
                                    continue;
                                }
                            }

                            // A PriorAspect of 0 satisfies neither this test nor the -1 test
                            // above, so it always falls through to the before-timer index.
                            if (PriorAspect > 0 && PrevSignalIndex == PrevSectionAspect)
                            {
                                SignalIndex = PriorAspect;
                            }
                            else
                            {
                                SignalIndex = aspectBeforeTimerStarted[SectionID];
                            }
                        }
                        else
                        {
                            SignalIndex = signalAspectList[i];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every file this plugin reads is resolved against this folder.
        /// </summary>
        static string dllParentPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        SectionManager sectionManager; //信号区間情報を読み出しているclass
        UserVehicleLocationManager locationManager; //ユーザ(プレイヤー)の車両位置情報を読みだしてるclass
        /// <summary>
        /// Keyed by SectionID, so two configurations with the same section make Add throw while the
        /// scenario is created.
        /// </summary>
        Dictionary<int, TimedSignalManager> TimedSignalDict = new Dictionary<int, TimedSignalManager>();
        private ISignalPatchFactory SignalPatchFactory;

        public SignalController(PluginBuilder builder) : base(builder)
        {
            List<TimedSignalConfiguration> timedSignalConfigurations = new List<TimedSignalConfiguration>();
            XmlSerializer serializer = new XmlSerializer(typeof(List<TimedSignalConfiguration>));
            // Runs during plugin construction, so a missing or malformed file makes the
            // constructor throw.
            StreamReader reader = new StreamReader(Path.Combine(dllParentPath, "signalmanager.xml"));
            timedSignalConfigurations = (List<TimedSignalConfiguration>)serializer.Deserialize(reader);
            reader.Close();

            //シナリオが生成されたときにBveから情報を取り出してTimedSignalManagerを生成する。
            BveHacker.ScenarioCreated += e =>
            {
                sectionManager = e.Scenario.SectionManager;
                locationManager = e.Scenario.LocationManager;
                // The ISignalPatchFactory extension is looked up when the scenario is created and
                // shared by every manager.
                SignalPatchFactory = Extensions.GetExtension<ISignalPatchFactory>();
                foreach (TimedSignalConfiguration TimedSignal in timedSignalConfigurations)
                {
                    //ディクショナリ生成
                    Dictionary<int, int> TimerAfter = new Dictionary<int, int>();
                    Dictionary<int, int> TimerBefore = new Dictionary<int, int>();
                    // An odd count makes the [i + 1] read throw ArgumentOutOfRangeException, and a
                    // repeated section ID makes Add throw.
                    for (int i = 0; i < TimedSignal.aspectAfterTimerExpired.Count; i += 2)
                    {
                        TimerAfter.Add(TimedSignal.aspectAfterTimerExpired[i], TimedSignal.aspectAfterTimerExpired[i + 1]);
                    }
                    for (int i = 0; i < TimedSignal.aspectBeforeTimerStarted.Count; i += 2)
                    {
                        TimerBefore.Add(TimedSignal.aspectBeforeTimerStarted[i], TimedSignal.aspectBeforeTimerStarted[i + 1]);
                    }

                    //ディクショナリに辞書を生成してSectionIDとセットで追加
                    if (TimedSignal.Structure!=null&&TimedSignal.Texture!=null)
                        TimedSignalDict.Add(TimedSignal.SectionID, new TimedSignalManager(TimedSignal.SectionID,
                            TimedSignal.StartPos, TimedSignal.EndPos, TimedSignal.SetValue, TimedSignal.signalAspectList, TimerAfter, TimerBefore, TimedSignal.PriorAspect, TimedSignal.PrevSectionAspect,
                            e.Scenario.SectionManager, SignalPatchFactory,
                                Zbx1425.DXDynamicTexture.TextureManager.Register(e.Scenario.Route.StructureModels[TimedSignal.Structure],TimedSignal.Texture),
                                new Bitmap(Path.Combine(dllParentPath, TimedSignal.Texture))
                            ));
                    else
                        TimedSignalDict.Add(TimedSignal.SectionID, new TimedSignalManager(TimedSignal.SectionID,
                           TimedSignal.StartPos, TimedSignal.EndPos, TimedSignal.SetValue, TimedSignal.signalAspectList, TimerAfter, TimerBefore, TimedSignal.PriorAspect, TimedSignal.PrevSectionAspect,
                           e.Scenario.SectionManager, SignalPatchFactory));
                }
            };
        }

        public override void Dispose()
        {
        }

        public override TickResult Tick(TimeSpan elapsed)
        {
            //各軌道時計に情報を送ってあげる & 軌道時計の制御計算を行う
            foreach (KeyValuePair<int, TimedSignalManager> TimedSignal in TimedSignalDict)
            {
                // The position update runs before the aspect choice so the timer check uses this
                // tick's elapsed time.
                TimedSignal.Value.detectTrainPosition(locationManager.Location, elapsed);
                TimedSignal.Value.setSignalAspect();
            }
            return new MapPluginTickResult();
        }

    }
}
