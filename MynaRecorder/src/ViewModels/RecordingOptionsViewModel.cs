/*
 * Three option types for recording settings share one pattern. On first access, each parses
 * "display$key" pairs separated by ';' from a resource string into a static dictionary keyed by
 * key, then reads var-scripts.xml beside the executing assembly and attaches the script text to
 * entries whose key matches. Later calls return the cached dictionary, and Lookup returns null for
 * unknown keys.
 */
using GalaSoft.MvvmLight.Messaging;
using MynaRecorder.Properties;
using MynaDataCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using System.Xml;
using NAudio.Wave.SampleProviders;
using MynaRecorder.Recording;

namespace MynaRecorder.ViewModels
{
    /// <summary>
    /// Transcription start-time option; ToString returns DisplayName so lists bound to it show the
    /// display name.
    /// </summary>
    public class TranscriptionStartTime
    {
        public TranscriptionStartTime(string key, string dispName)
        {
            this.Key = key;
            this.DisplayName = dispName;
        }

        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public string VAScript { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Null until AllTranscriptionStartTimes first runs; afterwards it is returned unchanged,
        /// so edits to the resource or script file are not picked up until restart.
        /// </summary>
        static Dictionary<string, TranscriptionStartTime> TranscriptionStartTimes;

        internal static TranscriptionStartTime Lookup(string key)
        {
            TranscriptionStartTime transcriptionstarttime;
            if (AllTranscriptionStartTimes().TryGetValue(key, out transcriptionstarttime))
            {
                return transcriptionstarttime;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Each ';' entry is split on '$' into display name then key; for example, "Alpha$a;Beta$b"
        /// yields keys a and b. An entry without '$' fails on parms[1], and a repeated key fails in
        /// Dictionary.Add.
        /// </summary>
        public static Dictionary<string, TranscriptionStartTime> AllTranscriptionStartTimes()
        {
            if (TranscriptionStartTimes != null)
            {
                return TranscriptionStartTimes;
            }

            // Populate dictionary for the first time.
            TranscriptionStartTimes = new Dictionary<string, TranscriptionStartTime>();

            string[] transcriptionStartTimeOptions = Properties.Resources.TranscriptionStartTimeOptions.Split(';');
            foreach (string transcriptionStartTimeOption in transcriptionStartTimeOptions)
            {
                string[] parms = transcriptionStartTimeOption.Split('$');
                string dispName = parms[0];
                string key = parms[1];
                TranscriptionStartTimes.Add(key, new TranscriptionStartTime(key, dispName));
            }

            LoadScripts();

            return TranscriptionStartTimes;
        }

        /// <summary>
        /// Reads every child of the root scripts element and copies its value attribute to the
        /// entry named by its key attribute. Keys belonging to other option types are skipped, so
        /// one file can serve all three classes.
        /// </summary>
        static void LoadScripts()
        {
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string scriptConfigFile = Path.Combine(currentPath, @"var-scripts.xml");

            var doc = new XmlDocument();
            doc.Load(scriptConfigFile);

            foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("/scripts").ChildNodes)
            {
                string key = node.Attributes["key"].Value;
                if (TranscriptionStartTimes.ContainsKey(key))
                {
                    TranscriptionStartTimes[key].VAScript = node.Attributes["value"].Value;
                }
            }
        }
    }
    /// <summary>
    /// Transcription model option, built the same way from the TranscriptionModelOptions resource.
    /// </summary>
    public class TranscriptionModel
    {
        public TranscriptionModel(string key, string dispName)
        {
            this.Key = key;
            this.DisplayName = dispName;
        }

        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public string VAScript { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        static Dictionary<string, TranscriptionModel> TranscriptionModels;

        internal static TranscriptionModel Lookup(string key)
        {
            TranscriptionModel transcriptionmodel;
            if (AllTranscriptionModels().TryGetValue(key, out transcriptionmodel))
            {
                return transcriptionmodel;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same parsing rules as AllTranscriptionStartTimes; the scripts file is read once, after
        /// all models are added, so each matching key gets its script.
        /// </summary>
        public static Dictionary<string, TranscriptionModel> AllTranscriptionModels()
        {
            if (TranscriptionModels != null)
            {
                return TranscriptionModels;
            }

            // Populate dictionary for the first time.
            TranscriptionModels = new Dictionary<string, TranscriptionModel>();

            string[] transcriptionmodelOptions = Properties.Resources.TranscriptionModelOptions.Split(';');
            foreach (string transcriptionmodelOption in transcriptionmodelOptions)
            {
                string[] parms = transcriptionmodelOption.Split('$');
                string dispName = parms[0];
                string key = parms[1];
                TranscriptionModels.Add(key, new TranscriptionModel(key, dispName));
            }

            LoadScripts();

            return TranscriptionModels;
        }

        /// <summary>
        /// Reads the same var-scripts.xml and assigns scripts only to keys present among the
        /// models.
        /// </summary>
        static void LoadScripts()
        {
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string scriptConfigFile = Path.Combine(currentPath, @"var-scripts.xml");

            var doc = new XmlDocument();
            doc.Load(scriptConfigFile);

            foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("/scripts").ChildNodes)
            {
                string key = node.Attributes["key"].Value;
                if (TranscriptionModels.ContainsKey(key))
                {
                    TranscriptionModels[key].VAScript = node.Attributes["value"].Value;
                }
            }
        }
    }
    /// <summary>
    /// Language option, built the same way from the LanguageOptions resource.
    /// </summary>
    public class Language
    {
        public Language(string key, string dispName)
        {
            this.Key = key;
            this.DisplayName = dispName;
        }

        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public string VAScript { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        static Dictionary<string, Language> Languages;

        internal static Language Lookup(string key)
        {
            Language language;
            if (AllLanguages().TryGetValue(key, out language))
            {
                return language;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same parsing and caching as the other two lists; a later duplicate key in the resource
        /// string throws during the first call.
        /// </summary>
        public static Dictionary<string, Language> AllLanguages()
        {
            if (Languages != null)
            {
                return Languages;
            }

            // Populate dictionary for the first time.
            Languages = new Dictionary<string, Language>();

            string[] languageOptions = Properties.Resources.LanguageOptions.Split(';');
            foreach (string languageOption in languageOptions)
            {
                string[] parms = languageOption.Split('$');
                string dispName = parms[0];
                string key = parms[1];
                Languages.Add(key, new Language(key, dispName));
            }

            LoadScripts();

            return Languages;
        }

        /// <summary>
        /// Reads the same var-scripts.xml and assigns scripts only to keys present among the
        /// languages.
        /// </summary>
        static void LoadScripts()
        {
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string scriptConfigFile = Path.Combine(currentPath, @"var-scripts.xml");

            var doc = new XmlDocument();
            doc.Load(scriptConfigFile);

            foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("/scripts").ChildNodes)
            {
                string key = node.Attributes["key"].Value;
                if (Languages.ContainsKey(key))
                {
                    Languages[key].VAScript = node.Attributes["value"].Value;
                }
            }
        }
    }
}
