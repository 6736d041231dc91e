/*
 * Reads every .json file in a translation folder under the BepInEx config path, treats each file
 * name as a language code, and stores that file's top-level keys and string values in the static
 * BrivovelTranslator.translations dictionary. Callers then fetch one language's table with
 * getLanguage. loadJson runs LoadTranslations first, which finds the files through jsonFilePath
 * and creates the folder if it is absent, and only then sets defaultPath, so defaultPath stays
 * empty until loadJson or createDefaultPath has run.
 */
using System.Collections.Generic;
using LitJson;
using System.IO;
using UnityEngine;
using BepInEx;
using System;

namespace EvvaRel
{
    public class BrivovelTranslator
    {
        /// <summary>
        /// Keyed by file name without extension, for example "de.json" gives "de". The inner
        /// dictionary maps translation keys to their text. It is static, so every JsonLoader writes
        /// into the same table.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Returns null rather than throwing for a null or empty language and for a language that
        /// was never loaded, so callers must check for null. The lookup uses the default ordinal,
        /// case-sensitive comparer, so "DE" does not find "de".
        /// </summary>
        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrEmpty(language))
                return null;

            if (translations.TryGetValue(language, out var dictionary))
            {
                return dictionary;
            }

            return null;
        }
    }

    public class JsonLoader
    {
        /// <summary>
        /// Holds the translation folder path with its trailing slash once loadJson or
        /// createDefaultPath has run.
        /// </summary>
        public string defaultPath = string.Empty;

        public void loadJson()
        {
            LoadTranslations();
            justDefaultPath();
        }

        public void justDefaultPath()
        {
            string configPath = Paths.ConfigPath;
            string translationFolderPath = Path.Combine(configPath, "EvvaRel-translation/");

            defaultPath = translationFolderPath;
        }

        public void createDefaultPath()
        {
            string configPath = Paths.ConfigPath;
            string translationFolderPath = Path.Combine(configPath, "EvvaRel-translation/");

            if (!Directory.Exists(translationFolderPath))
            {
                CreateFolder(translationFolderPath);
            }
            else
            {
                Debug.Log("EvvaRel: Folder already exists: " + translationFolderPath);
            }

            defaultPath = translationFolderPath;
        }

        /// <summary>
        /// folderName appears only in the log message. extension is passed to Directory.GetFiles as
        /// a search pattern such as "*.json", and only the top folder is searched.
        /// </summary>
        private string[] jsonFilePath(String folderName, String extension)
        {
            string configPath = Paths.ConfigPath;
            string translationFolderPath = Path.Combine(configPath, "EvvaRel-translation/");

            if (!Directory.Exists(translationFolderPath))
            {
                CreateFolder(translationFolderPath);
            }
            else
            {
                Debug.Log("EvvaRel: Folder already exists: " + translationFolderPath);
            }

            String[] files = Directory.GetFiles(translationFolderPath, extension);

            Debug.Log("EvvaRel:" + folderName + " Json Files Found: " + files.Length.ToString());

            return files;
        }
        /// <summary>
        /// Logs failures instead of throwing, so a folder that cannot be created still lets the
        /// caller continue.
        /// </summary>
        private static void CreateFolder(String path)
        {
            try
            {
                Directory.CreateDirectory(path);

                Debug.Log("EvvaRel: Folder created successfully.");
            }
            catch (Exception e)
            {
                Debug.Log("EvvaRel: Error creating folder: " + e.Message);
            }
        }
        private void LoadTranslations()
        {
            int languagesLoaded = 0;
            foreach (var file in jsonFilePath("Translation", "*.json"))
            {
                // The language name is the file name alone, for example
                // ".../EvvaRel-translation/fr.json" gives "fr".
                string languageName = Path.GetFileNameWithoutExtension(file);
                // An unreadable or malformed file, or one that is not an object, is skipped, and the
                // files after it are still loaded.
                Dictionary<string, string> translations = null;
                try
                {
                    string json = File.ReadAllText(file);
                    JsonData translationsJson = JsonMapper.ToObject(json);
                    // The dictionary is only created after the parse succeeds, so a file that
                    // fails to parse leaves it null.
                    translations = new Dictionary<string, string>();
                    foreach (string key in translationsJson.Keys)
                    {
                        translations[key] = translationsJson[key].ToString();
                    }
                }
                catch (Exception)
                {
                    translations = null;
                }
                if (translations != null)
                {
                    // Replaces a language already present, for example when loadJson runs again after
                    // a plug-in reload, because the static dictionary is never cleared.
                    BrivovelTranslator.translations[languageName] = translations;
                    Debug.Log("EvvaRel: Json Files Language: " + languageName);
                    languagesLoaded++;
                }
                else
                {
                    Debug.LogError("EvvaRel: Loading FAILED file: " + file);
                }
            }

            Debug.Log("EvvaRel: Translation JsonFiles Loaded: " + languagesLoaded);
        }
    }
}
