/*
 * Learns a per-user taste profile from feedback and uses it to score jokes. Record counts positive
 * and negative signals and adjusts integer weights per pool and per tag, and Score blends those
 * weights with a vote-based global quality score. All state sits behind one lock, and every change
 * is written straight to PreferenceProfileFile as a HumorProfileData document that the constructor
 * loads back. Keys pass through NormalizeKey on both write and load, so tags that differ only in
 * case, spacing or punctuation share a weight, and every weight is kept within -20..20.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace RenvaTo
{
    sealed class HumorProfileData
    {
        public int format { get; set; }
        public int positive_count { get; set; }
        public int negative_count { get; set; }
        public Dictionary<string,int> tag_weights { get; set; }
        public Dictionary<string,int> pool_weights { get; set; }
    }

    sealed class HumorPreferenceProfile
    {
        private int positiveCount;
        private int negativeCount;
        /// <summary>
        /// Guards the counts and both weight maps; SaveLocked expects its caller to hold it.
        /// </summary>
        private readonly object sync = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Dictionary<string,int> tagWeights=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string,int> poolWeights=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        public HumorPreferenceProfile(){Load();}
        public int TotalFeedback{get{lock(sync)return positiveCount+negativeCount;}}
        public string Summary
        {
            get
            {
                lock(sync)
                {
                    int total=positiveCount+negativeCount;
                    if(total==0)return "Profil jest pusty — oceń pierwsze dowcipy.";
                    // Score ignores the profile below 3 signals, and this message shows the
                    // progress toward that point.
                    if(total<3)return "Profil: "+total.ToString(CultureInfo.InvariantCulture)+" z 3 potrzebnych sygnałów.";
                    return "Profil aktywny: "+total.ToString(CultureInfo.InvariantCulture)+" sygnałów (👍/❤\uFE0F "+positiveCount.ToString(CultureInfo.InvariantCulture)+", 👎 "+negativeCount.ToString(CultureInfo.InvariantCulture)+").";
                }
            }
        }

        /// <summary>
        /// Only the sign of direction matters; a null joke or 0 is ignored. The pool gains 2 for a
        /// strong like, 1 for a like and -2 for a dislike, and each distinct tag gains 3, 2 or -3.
        /// For example, a strong like tagged "Work" and "work" adds 3 to "work" once, because the
        /// second tag normalizes to the same key.
        /// </summary>
        public void Record(JokeItem joke,int direction,bool strong)
        {
            if(joke==null||direction==0)return;
            lock(sync)
            {
                bool positive=direction>0;
                // Counts stop at 1,000,000, the same bound Load applies.
                if(positive){positiveCount=Math.Min(1000000,positiveCount+1);}else{negativeCount=Math.Min(1000000,negativeCount+1);}
                string pool=NormalizeKey(joke.pool);
                if(pool.Length>0)AddWeight(poolWeights,pool,positive?(strong?2:1):-2);
                HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if(joke.tags!=null)foreach(string tag in joke.tags)
                {
                    string key=NormalizeKey(tag);
                    if(key.Length>0&&seen.Add(key))AddWeight(tagWeights,key,positive?(strong?3:2):-3);
                }
                // The profile is saved on every call while the lock is held; a failed write is
                // only logged.
                SaveLocked();
            }
        }
        /// <summary>
        /// With includePersonal false, or fewer than 3 signals, the result is the global score
        /// alone. Otherwise it adds the pool weight times 0.055 and the sum of the matched tag
        /// weights divided by the square root of their count, times 0.07. Example: pool weight 4
        /// gives 0.22, tag weights 6 and 3 give 9/√2 × 0.07 ≈ 0.445, and a global 0.3 yields about
        /// 0.965, all clamped to -2.5..2.5.
        /// </summary>
        public double Score(JokeItem joke,bool includePersonal)
        {
            if(joke==null)return 0;
            double global=GlobalQualityScore(joke);
            if(!includePersonal)return global;
            lock(sync)
            {
                if(positiveCount+negativeCount<3)return global;
                double personal=0;int value;
                string pool=NormalizeKey(joke.pool);
                if(pool.Length>0&&poolWeights.TryGetValue(pool,out value))personal+=value*0.055;
                if(joke.tags!=null)
                {
                    double sum=0;int matches=0;HashSet<string> used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach(string tag in joke.tags)
                    {
                        string key=NormalizeKey(tag);
                        int weight;
                        if(key.Length>0&&used.Add(key)&&tagWeights.TryGetValue(key,out weight)){sum+=weight;matches++;}
                    }
                    if(matches>0)personal+=(sum/Math.Sqrt(matches))*0.07;
                }
                return Math.Max(-2.5,Math.Min(2.5,global+personal));
            }
        }
        public void Reset()
        {
            lock(sync)
            {
                positiveCount=0;negativeCount=0;tagWeights.Clear();poolWeights.Clear();
                SaveLocked();
            }
        }
        /// <summary>
        /// Adds two virtual up votes and two virtual down votes, centres the result on 0 and scales
        /// it by 1.6 and by a confidence that reaches 1 at 20 votes, giving at most ±0.8. Example:
        /// 15 up and 5 down gives 17/24 ≈ 0.708, and (0.708 - 0.5) × 1.6 × 1 ≈ 0.333. A joke with
        /// no votes scores 0.
        /// </summary>
        private static double GlobalQualityScore(JokeItem joke)
        {
            int up=Math.Max(0,joke.up_votes),down=Math.Max(0,joke.down_votes),total=up+down;
            if(total==0)return 0;
            double posterior=(up+2.0)/(total+4.0),confidence=Math.Min(1.0,total/20.0);
            return (posterior-0.5)*1.6*confidence;
        }
        /// <summary>
        /// A missing file or another format number leaves the profile empty, and a read or parse
        /// error clears it and logs. Loaded counts and weights are clamped again.
        /// </summary>
        private void Load()
        {
            lock(sync)
            {
                try
                {
                    if(!File.Exists(AppInfo.PreferenceProfileFile))return;
                    HumorProfileData data=json.Deserialize<HumorProfileData>(File.ReadAllText(AppInfo.PreferenceProfileFile,Encoding.UTF8));
                    if(data==null||data.format!=1)return;
                    positiveCount=Math.Max(0,Math.Min(1000000,data.positive_count));
                    negativeCount=Math.Max(0,Math.Min(1000000,data.negative_count));
                    CopyWeights(data.tag_weights,tagWeights);CopyWeights(data.pool_weights,poolWeights);
                }
                catch(Exception ex){positiveCount=0;negativeCount=0;tagWeights.Clear();poolWeights.Clear();AppLog.Exception("Odczyt profilu humoru",ex);}
            }
        }
        private void SaveLocked()
        {
            try
            {
                Directory.CreateDirectory(AppInfo.DataDirectory);
                // Copies of both maps are serialized, and the .tmp file is written completely
                // before it replaces the profile file.
                HumorProfileData data=new HumorProfileData{format=1,positive_count=positiveCount,negative_count=negativeCount,tag_weights=new Dictionary<string,int>(tagWeights),pool_weights=new Dictionary<string,int>(poolWeights)};
                string profileTemporary=AppInfo.PreferenceProfileFile+".tmp";
                File.WriteAllText(profileTemporary,json.Serialize(data),new UTF8Encoding(false));
                if(File.Exists(AppInfo.PreferenceProfileFile))File.Delete(AppInfo.PreferenceProfileFile);
                File.Move(profileTemporary,AppInfo.PreferenceProfileFile);
            }
            catch(Exception ex){AppLog.Exception("Zapis profilu humoru",ex);}
        }
        private static void CopyWeights(Dictionary<string,int> source,Dictionary<string,int> target)
        {
            // Keys from the file are normalized again; when two of them collapse to the same key,
            // the one read later wins.
            target.Clear();if(source==null)return;
            foreach(KeyValuePair<string,int> pair in source)
            {
                string key=NormalizeKey(pair.Key);
                if(key.Length>0)target[key]=Math.Max(-20,Math.Min(20,pair.Value));
            }
        }
        private static void AddWeight(Dictionary<string,int> target,string key,int delta)
        {
            int old;target.TryGetValue(key,out old);target[key]=Math.Max(-20,Math.Min(20,old+delta));
        }
        /// <summary>
        /// Example: "  Black Humor! " becomes "blackhumor". Truncation to 40 characters happens
        /// before filtering, and non-ASCII letters are dropped, so a key made only of them becomes
        /// empty and callers skip it.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            value=(value??"").Trim().ToLowerInvariant();
            if(value.Length>40)value=value.Substring(0,40);
            StringBuilder result=new StringBuilder();
            foreach(char ch in value)if((ch>='a'&&ch<='z')||(ch>='0'&&ch<='9')||ch=='_')result.Append(ch);
            return result.ToString();
        }
    }
}
