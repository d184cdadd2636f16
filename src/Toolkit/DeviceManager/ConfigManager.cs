/*
 * Keeps three JSON tables in memory, each parsed from its own file: the editable configuration,
 * its default values and the pd table. The static config call must run first; it stores the three
 * paths and loads each file, using an empty JsonData when a file is missing or not valid JSON.
 * getConfig, getDefault and getPd return freshly parsed copies of one top-level entry, or of the
 * whole table for the name "All". setConfig and restore change only the configuration table and
 * rewrite its whole file on each change, while the default and pd files are only read.
 */
using System;
using System.IO;
using LitJson;
namespace Toolkit.DeviceManager
{
    public class ConfigManager
    {
        // 配置类型
        private enum ConfigType
        {
            Normal,
            Default,
            Pd,
        }
        /// <summary>
        /// 机芯名称
        /// </summary>
        public static string ModelName { get; set; }
        /// <summary>
        /// 模版名称
        /// </summary>
        public static string TempletName { get; set; }

        // 实例变量
        private static ConfigManager m_configManager = null;                                 

        // 配置表
        private JsonData m_configAll = null;                                        // 主配置表
        private JsonData m_configDefault = null;                                    // 缺省配置表
        private JsonData m_pd = null;                                               // 性能描述符表                    

        // 文件路径
        private string m_firstFilePath = null;                                                                                
        /// <summary>
        /// All three paths come from config. After that only the first is used again, by
        /// setConfig's writes and by deleteFile.
        /// </summary>
        private string m_defaultFilePath = null;                                                                             
        private string m_pdFilePath = null;   

        /// <summary>
        /// Created on first use and shared by every caller, so a later config call swaps the paths
        /// and tables for all of them.
        /// </summary>
        public static ConfigManager Instance
        {
            get
            {
                if (m_configManager == null) m_configManager = new ConfigManager();
                return m_configManager;
            }
        }

        /// <summary>
        /// Private so that Instance is the only source. The tables stay null until config runs, and
        /// lookups report false for a null table.
        /// </summary>
        private ConfigManager()
        {

        }

        // 读取配置文件中的内容
        private static bool readConfig(string path, out string input)
        {
            // Any failure to open or read the file returns false with input null instead of
            // throwing to the caller.
            try
            {
                StreamReader reader = new StreamReader(path);
                input = reader.ReadToEnd();
                reader.Close();

                return true;
            }
            catch
            {
                input = null;
                return false;
            }
        }


        // 非正常文件名
        // 正常：          "Encode"
        // 非正常：        "Encode.[]"
        // ---将非正常文件名解析为正常文件名---
        private string getFirstGradeConfigName(string name)
        {
            // Keeps everything before the first ".[]". "Encode.[]" gives "Encode", while "Encode"
            // and "Encode[2]" come back unchanged because neither contains the full
            // three-character marker.
            string sep = ".[]";
            string subName = name;

            int pos = subName.IndexOf(sep);
            if (pos < 0)
            {
                // 正常文件名
                return subName;
            }
            else
            {
                // 非正常文件名
                return subName.Substring(0, pos);
            }
        }

        // 获得名称部分([)后的索引部分，返回false，表示该名称并非数组名形式
        private bool getFirstGradeConfigIndex(string name, out int Index)
        {
            // Needs a '[' and a later ']' with at least one character between them. "Encode[12]"
            // gives 12 and true; "Encode[]" returns false with Index -1; "Encode[a]" also returns
            // false, with TryParse having set Index to 0.
            Index = -1;
            int posOfBegin = name.IndexOf("[");
            int posOfEnd = name.IndexOf("]");

            if ((posOfBegin >= 0) && (posOfEnd >= 0) && (posOfBegin + 1 < posOfEnd))
            {
                string strIndex = name.Substring(posOfBegin + 1, posOfEnd - posOfBegin - 1);
                return int.TryParse(strIndex, out Index);
            }

            return false;
        }

        // 数据写入文件
        private bool writeFile(string path, JsonData root)
        {
            string output = root.ToJson();

            try
            {
                // 没有文件目录--->建立目录
                int dirDeep = path.LastIndexOf("/");
                // Only '/' counts as a separator. For "configs/X.cfg" the folder "configs/" is
                // created if missing, while a path without '/' is written to the current
                // directory.
                if (dirDeep >= 0)
                {
                    string dir = path.Substring(0, dirDeep + 1);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }

                // 写文件
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    // FileMode.Create has already truncated any earlier file, so the new JSON
                    // replaces the old contents instead of overlaying them.
                    StreamWriter sw = new StreamWriter(fs);

                    sw.Write(output);
                    sw.Flush();
                    sw.Close();
                    fs.Close();
                }

                return true;
            }
            catch
            {
                // Any IO error, such as a denied folder or a locked file, gives false, which
                // setConfig passes back to its caller.
                return false;
            }

        }

        // 从文件读取数据
        private static bool readFile(string path, out JsonData root)
        {
            // Returns true only with a parsed, non-null root. A file that cannot be read, or text
            // LitJson cannot parse, leaves root null and returns false.
            root = null;

            // 读取文件
            string input = "";
            if (readConfig(path, out input))
            {
                // 尝试分析
                JsonData jd = null;
                try
                {
                    jd = JsonMapper.ToObject(input);
                }
                catch
                {
                    // 分析失败--->读取失败
                }
                if (jd != null)
                {
                    root = jd;
                    return true;
                }
            }

            return false;
        }

        // 配置
        public static void config(string firstPath, 
                                    string defaultPath, 
                                    string pdPath)
        {
            // 用指定的文件路径配置实例
            JsonData param = new JsonData();
            param["FirstPath"] = firstPath;
            param["DefaultPath"] = defaultPath;
            param["PdPath"] = pdPath;

            // The paths reach the instance overload as a JsonData object under fixed keys;
            // Instance is created here on first use.
            Instance.config(param);

        }
        public bool config(JsonData param)
        {
            string firstPath = param["FirstPath"].ValueAsString();
            string defaultPath = param["DefaultPath"].ValueAsString();
            string pdPath = param["PdPath"].ValueAsString();
            // An empty path rejects the call before any field changes, so the earlier paths and
            // tables stay in place.
            if (param == null || string.IsNullOrEmpty(firstPath) || string.IsNullOrEmpty(defaultPath) || string.IsNullOrEmpty(pdPath))
            {
                return false;
            }
            m_firstFilePath = firstPath;
            m_defaultFilePath = defaultPath;
            m_pdFilePath = pdPath;

            // 读取配置文件
            if (!readFile(m_firstFilePath, out m_configAll))
            {
                // A failed read falls back to an empty table, so after a successful config none of
                // the three tables is null and the call still returns true.
                m_configAll = new JsonData();
            }
            if (!readFile(m_defaultFilePath, out m_configDefault))
            {
                m_configDefault = new JsonData();
            }
            if (!readFile(m_pdFilePath, out m_pd))
            {
                m_pd = new JsonData();
            }


            return true;
        }

        // 删除配置文件
        public bool deleteFile()
        {
            // Deletes only the configuration file. m_configAll stays in memory, so the next
            // setConfig that changes something writes it out again. File.Delete does not throw for
            // a missing file in an existing folder, so that case also returns true.
            lock (this)
            {
                try
                {
                    File.Delete(m_firstFilePath);

                    return true;

                }
                catch
                {
                    return false;
                }
            }
        }


        // 复原配置文件中某个配置表
        public bool restore(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // With the name "All", the whole default table is fetched and setConfig then stores
            // each of its top-level items in turn.
            JsonData defaultTab;

            // 查找指定配置的缺省表
            if (!getDefault(name, out defaultTab))
            {
                // A name with no default entry is set to an empty JsonData instead of failing.
                defaultTab = new JsonData();
            }

            // 将该表中的数据拷贝到配置文件里
            return setConfig(name, defaultTab);
        }
        // 复原配置文件中多个配置表
        public bool restore(string[] names, bool exclusive)
        {
            // A null array fails, while an empty array succeeds without changing anything.
            if (names == null)
            {
                return false;
            }

            // bFail collects any failure, but every name is still restored; the call returns true only
            // if all succeed. exclusive is not read.
            bool bFail = false;
            for (int i = 0; i < names.Length; ++i)
            {
                bFail |= !restore(names[i]);
            }

            return (!bFail);
        }

        // 设置配置表
        public bool setConfig(string name, JsonData table)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            
            // 配置全体
            if (name == "All")
            {
                // For "All", identical serialized text changes nothing. Otherwise each item of
                // table is turned into a section name by ToString and stored through the
                // single-name path below. That path writes the file once per changed section and
                // stops at the first failure, leaving earlier sections already written. Sections
                // in memory but absent from table are kept.
                if (m_configAll.ToJson() == table.ToJson())
                {
                    return true;
                }
                else
                {
                    bool setRet = true;
                    foreach (JsonData data in table)
                    {
                        string subTableName = data.ToString();
                        setRet = setConfig(subTableName, table[subTableName]);
                        if (!setRet)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            // The lookups lock the same object, so setConfig calls and reads on this instance run
            // one at a time through the update and the file write.
            lock (this)
            {
                // 取得第一级配置名称
                string firstgradeName = getFirstGradeConfigName(name);

                // 如果该配置表不存在追加一个
                if (m_configAll[firstgradeName] == null)
                {
                    // A missing section is added first so that the comparison below has a value to
                    // serialize.
                    m_configAll[firstgradeName] = new JsonData();
                }

                // 该表数据与要插入的表相等则返回真
                if (m_configAll[firstgradeName].ToJson() == table.ToJson())
                {
                    // Equal serialized text means nothing changed, so the file is not rewritten.
                    return true;
                }

                //保存table中的配置
                try
                {
                    // Going through JSON text stores a separate copy, so later edits to the
                    // caller's table do not reach m_configAll.
                    string value = table.ToJson();
                    m_configAll[firstgradeName] = JsonMapper.ToObject(value);
                }
                catch
                {
                    return false;
                }
                // 写数据文件
                return writeFile(m_firstFilePath, m_configAll);
            }
           
        }
        // 取配置表
        private bool getConfigOrPd(ConfigType type, string name, out JsonData table)
        {
            if(string.IsNullOrEmpty(name))
            {
                // An empty name is the only case that hands back null instead of an empty
                // JsonData.
                table = null;
                return false;
            }

             // 选择数据源
            JsonData dataSource = null;
            switch (type)
            {
                case ConfigType.Normal: dataSource = m_configAll; break;
                case ConfigType.Default: dataSource = m_configDefault; break;
                case ConfigType.Pd: dataSource = m_pd; break;
                default: dataSource = m_configAll; break;
            }
            
           
            lock (this)
            {
                // 如果要取全局则表直接返回
                if (name == "All")
                {
                    // For "All", a copy of the whole table is returned. A table that was never
                    // loaded, or one of type None, yields an empty JsonData and false.
                    if(dataSource == null || dataSource.GetJsonType() == JsonType.None)
                    {
                        table = new JsonData();
                        return false;
                    }

                    table = JsonMapper.ToObject(dataSource.ToJson());
                    return true;
                }
                if (dataSource == null || dataSource.GetJsonType() == JsonType.None)
                {
                    table = new JsonData();
                    return false;
                }

                // name不存在
                if (dataSource[name] == null || dataSource[name].GetJsonType() == JsonType.None)
                {
                    // The name is used as a top-level key exactly as given; unlike in setConfig,
                    // it is not cut at ".[]".
                    table = new JsonData();
                    return false;
                }

                // 取得name表
                try
                {
                    // Each call re-parses the section's JSON, so every caller gets its own copy
                    // and may edit it without affecting the stored table.
                    string value = dataSource[name].ToJson();
                    table = JsonMapper.ToObject(value);
                }
                catch
                {
                    table = new JsonData();
                    return false;
                }

                return true;
            }

        }

        //取得配置表(配置文件仅存放一级项名称，其余数据都由json类型进行存放)
        public bool getConfig(string name, out JsonData table)
        {
            return getConfigOrPd(ConfigType.Normal, name, out table);
        }

        // 取得默认表
        public bool getDefault(string name, out JsonData table)
        {
            return getConfigOrPd(ConfigType.Default, name, out table);
        }

        // 取得性能描述符表
        public bool getPd(string name, out JsonData table)
        {
            return getConfigOrPd(ConfigType.Pd, name, out table);
        }

        // 设置缺省表
        public bool setDefault(string name, JsonData table)
        {
            return false;
        }

        // 附着
        public bool attach(string name, object proc)
        {
            return true;
        }

        // 解除附着
        public bool detach(string name, object proc,bool wait)
        {
            return true;
        }

        //------------------------------------------------------------------ 模版配置处理 ---------------
        // 获得模版配置表   
        public static bool getTempletConfig(string path, string name, out JsonData table)
        {
            // Reads and parses the file at path on every call and keeps nothing. Lookup follows
            // getConfigOrPd, except that a bad file fails before the name is checked and no lock
            // is taken.
            JsonData jsonTable = null;
            // 读取JSON表文件
            if (!readFile(path , out jsonTable))
            {
                // 读取失败
                table = null;
                return false;
            }

            // 名称为空
            if (string.IsNullOrEmpty(name))
            {
                table = null;
                return false;
            }

            // 如果要取全局则表直接返回
            if (name == "All")
            {
                if (jsonTable == null || jsonTable.GetJsonType() == JsonType.None)
                {
                    table = new JsonData();
                    return false;
                }

                table = JsonMapper.ToObject(jsonTable.ToJson());
                return true;
            }
            if (jsonTable == null || jsonTable.GetJsonType() == JsonType.None)
            {
                table = new JsonData();
                return false;
            }

            // name不存在
            if (jsonTable[name] == null || jsonTable[name].GetJsonType() == JsonType.None)
            {
                table = new JsonData();
                return false;
            }

            // 取得name表
            try
            {
                string value = jsonTable[name].ToJson();
                table = JsonMapper.ToObject(value);
            }
            catch
            {
                table = new JsonData();
                return false;
            }

            return true;
        }
    }



}
