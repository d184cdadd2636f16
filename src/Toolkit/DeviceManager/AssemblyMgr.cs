/*
 * Reads descriptive attributes from the entry assembly and keeps start flags parsed from the
 * command line. Each metadata property looks up one attribute on the entry assembly on every read,
 * with no caching, and returns its text. The start flags live in one static struct. StartArgsParse
 * fills it from the argument array, and StartArguments hands out a copy afterward, so
 * StartArgsParse has to run before the flags mean anything.
 */
using System;
using System.Windows;
using System.Reflection;
using LitJson;

namespace Toolkit.DeviceManager
{
    public class AssemblyMgr
    {
        public struct StartArgs
        {
            public bool IsDebug;
            public bool IsQueryModel;
        }
        /// <summary>
        /// Shared state behind StartArguments, and only StartArgsParse writes it; until a parse
        /// runs, both flags keep their default of false.
        /// </summary>
        private static StartArgs _startArgs;

        #region/// 获取应用程序的属性值 ///
        /// <summary>
        /// 【应用程序生成属性】读AssemblyTitle属性
        /// </summary>
        public static string Title
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                // The false argument skips inherited attributes. The array is indexed at 0 with no
                // length check, so the entry assembly must declare this attribute or the read
                // throws IndexOutOfRangeException; every property below follows the same pattern.
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                return ((AssemblyTitleAttribute)objAttrs[0]).Title;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】读AssemblyDescription属性
        /// </summary>
        public static string Description
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                return ((AssemblyDescriptionAttribute)objAttrs[0]).Description;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】AssemblyConfiguration属性
        /// </summary>
        public static string Config
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false);
                return ((AssemblyConfigurationAttribute)objAttrs[0]).Configuration;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】读AssemblyCompany属性
        /// </summary>
        public static string Company
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                return ((AssemblyCompanyAttribute)objAttrs[0]).Company;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】读AssemblyProduct属性
        /// </summary>
        public static string Product
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                return ((AssemblyProductAttribute)objAttrs[0]).Product;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】读AssemblyCopyright属性
        /// </summary>
        public static string Copyright
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                return ((AssemblyCopyrightAttribute)objAttrs[0]).Copyright;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】读AssemblyTrademark属性
        /// </summary>
        public static string Trademark
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyTrademarkAttribute), false);
                return ((AssemblyTrademarkAttribute)objAttrs[0]).Trademark;
            }
        }

        /// <summary>
        /// 【应用程序生成属性】读AssemblyVersion属性
        /// </summary>
        public static string Version
        {
            get
            {
                Assembly asm = Assembly.GetEntryAssembly();
                // Reads AssemblyFileVersionAttribute rather than AssemblyVersionAttribute, so the
                // returned string is whatever the file version attribute declares.
                object[] objAttrs = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                return ((AssemblyFileVersionAttribute)objAttrs[0]).Version;
            }
        }

        /// <summary>
        /// A fixed string set in source and returned unchanged by CompileDate; the build doesn't
        /// derive it.
        /// </summary>
        private static readonly string COMPILE_DATE = "20201225";
        // 编译年月日。由于这是一个 readonly 项，因此必须作为静态常量定义
        public static string CompileDate { get { return COMPILE_DATE; } }

        #endregion

        #region/// 启动参数 ///
        /// <summary>
        /// StartArgs is a struct, so this getter returns a copy, and setting a field on the result
        /// leaves the stored flags unchanged.
        /// </summary>
        public static StartArgs StartArguments
        {
            get { return _startArgs; }
        }
        public static void StartArgsParse(string[] args)
        {
            // Both flags are cleared first so a second call reflects only its own arguments, not
            // flags left from an earlier call; a null or empty array therefore yields both false.
            _startArgs.IsDebug = false;
            _startArgs.IsQueryModel = false;
            if (args == null || args.Length == 0)
            {
                return;
            }
            // An argument matches only if the whole string equals a keyword, ignoring case;
            // unknown words are skipped and repeats just set the same flag again. For example,
            // {"Debug", "x", "QUERY_MODEL"} sets both flags true, while {"debug=1"} sets neither.
            foreach (var item in args)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                if (item.ToLower() == "debug")
                {
                    _startArgs.IsDebug = true;
                }
                if (item.ToLower() == "query_model")
                {
                    _startArgs.IsQueryModel = true;
                }
            }
        }
        #endregion
    }

}
