/*
 * Loads interface translations from key=value text files. On first use the singleton scans the
 * working directory and maps each file's LanguageName value to that file's path. LoadLanguage
 * later reads one of those files into the table that GetTranslatorText consults, and any key
 * without an entry comes back unchanged. Loading and lookup share a lock on the instance, so a
 * language switch replaces the whole table at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Toolkit.DeviceManager
{
	/// <summary>
	/// Language files are "lang*.ini" in the working directory, each holding "key=value" lines in
	/// UTF-8, with or without a byte order mark.
	/// </summary>
	public class LocalizationManager
	{
		private static LocalizationManager _inst = null;
		public static LocalizationManager Instance
		{
			get
			{
				if (_inst == null)
					_inst = new LocalizationManager();
				return _inst;
			}
		}

		// 根据Value配置语言界面的不同语言名称
		Dictionary<string, string> _dictLanguage = new Dictionary<string, string>();
		Dictionary<string, string> _dictTranslator = new Dictionary<string, string>();

		private LocalizationManager()
		{
			// 加载所有可用的语言名称
			// lang_EN.ini
			// LanguageName = "English";
			LoadLanguageList();
		}
		private void LoadLanguageList()
		{
			// 加载所有可用的语言名称
			// lang_EN.ini
			// LanguageName = "English";
			DirectoryInfo dir = new DirectoryInfo("./");
			FileInfo[] all = dir.GetFiles();
			if (all == null || all.Length == 0)
				return;
			for (int i = 0; i < all.Length; i++)
			{
				// Names are checked case-sensitively: lang_EN.ini qualifies, but Lang_EN.ini or
				// lang_EN.txt do not.
				if (!all[i].Name.StartsWith("lang") || !all[i].Name.EndsWith(".ini"))
					continue;

				FileStream fs = null;
				try
				{
					//读取文件到流
					FileInfo fileInfo = new FileInfo(all[i].FullName);
					fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
					byte[] buf = new byte[fs.Length];
					fs.Read(buf, 0, buf.Length);
					string strText = Encoding.UTF8.GetString(buf).TrimStart('\uFEFF');//解决换行符不是\r\n
					strText = strText.Replace("\r\n", "\n");//避免再处理'\r'
					string[] sLineSplit = strText.Split('\n');
					if (sLineSplit != null)
					{
						//LanguageName = "English";
						for (int j = 0; j < sLineSplit.Length; j++)
						{
							int nSplit = sLineSplit[j].IndexOf('=');
							// Both sides must be non-empty, so '=' at index 0 or as the last
							// character skips the line. Nothing is trimmed, so only an exact
							// "LanguageName=" line is recognised.
							if (nSplit <= 0 || nSplit >= (sLineSplit[j].Length - 1))
								continue;

							// For "Close=Fermer" the '=' sits at 5, which gives the name "Close"
							// and the value "Fermer".
							string strName = sLineSplit[j].Substring(0, nSplit);
							string strValue = sLineSplit[j].Substring(nSplit + 1, sLineSplit[j].Length - nSplit - 1);
							if (strName == "LanguageName")
							{
								// Add throws on a language name already seen, and the catch below
								// then skips this file, so the first file found keeps that name.
								_dictLanguage.Add(strValue,all[i].FullName);
								// Only the first LanguageName line is used here; LoadLanguage
								// reads the rest of the file later.
								break;
							}
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					if (fs != null)
					{
						fs.Close();
					}
				}
			}
		}
		public List<string> GetLanguageList()
		{
			List<string> listOut = new List<string>();
			foreach (var item in _dictLanguage)
			{
				listOut.Add(item.Key);
			}
			return listOut;
		}
		/// <summary>
		/// An empty or unknown name leaves the current translations in place, as does a file that
		/// cannot be opened.
		/// </summary>
		public void LoadLanguage(string langName)
		{
			if (string.IsNullOrEmpty(langName))
				return;

			if (!_dictLanguage.ContainsKey(langName))
				return;

			FileStream fs = null;
			try
			{
				//读取文件到流
				FileInfo fileInfo = new FileInfo(_dictLanguage[langName]);
				fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
				byte[] buf = new byte[fs.Length];
				fs.Read(buf, 0, buf.Length);
				string strText = Encoding.UTF8.GetString(buf).TrimStart('\uFEFF');//解决换行符不是\r\n
				strText = strText.Replace("\r\n", "\n");//避免再处理'\r'
				string[] sLineSplit = strText.Split('\n');
				if (sLineSplit != null)
				{
					lock (this)
					{
						// A fresh dictionary is filled under the lock, so lookups never see a mix
						// of the old and new languages.
						this._dictTranslator = new Dictionary<string, string>();
						for (int i = 0; i < sLineSplit.Length; i++)
						{
							int nSplit = sLineSplit[i].IndexOf('=');
							if (nSplit <= 0 || nSplit >= (sLineSplit[i].Length - 1))
								continue;

							string strName = sLineSplit[i].Substring(0, nSplit);
							string strValue = sLineSplit[i].Substring(nSplit + 1, sLineSplit[i].Length - nSplit - 1);
							// A repeated key takes the value of its last line.
							this._dictTranslator[strName] = strValue;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}
		}
		/// <summary>
		/// Returns the input itself when no translation exists, so an untranslated key is shown as
		/// its own text.
		/// </summary>
		public string GetTranslatorText(string strTextIn)
		{
			string strOut = strTextIn;
			lock (this)
			{
				if (_dictTranslator.ContainsKey(strTextIn))
				{
					strOut = _dictTranslator[strTextIn];
				}
			}
			return strOut;
		}
	}
}
