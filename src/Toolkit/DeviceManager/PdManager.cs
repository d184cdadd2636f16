/*
 * Turns entries of the pd table held by ConfigManager into typed lens, resolution and brightness
 * values. Each property fetches a fresh copy of its section ("Lens", "Resolution" or "Common") on
 * every read. It falls back to a fixed value when the section, key or JSON type is absent or
 * wrong. IrisConvert maps iris values between the raw IrisRange and a range that callers may
 * override through IrisRangeChecked. It remembers the last forward input so that a round trip
 * gives that input back unchanged.
 */
using System;
using LitJson;
namespace Toolkit.DeviceManager
{
    public class PdManager
    {
        // 实例变量
        private static PdManager m_pdManager = null;

        public static PdManager Instance
        {
            get
            {
                if (m_pdManager == null) m_pdManager = new PdManager();
                return m_pdManager;
            }
        }

        private PdManager()
        {

        }


        //zoom
        TwoValue getLensRangeOrPos(string name)
        {
            // Both values stay as a new TwoValue has them unless the entry is an array of exactly
            // two. Each element is taken only if it is an int, so [10, "x"] sets just v0.
            TwoValue tv = new TwoValue();
            JsonData jd;
            if (ConfigManager.Instance.getPd("Lens", out jd))
            {
                JsonData jdReadValue = jd[name];
                if (jdReadValue != null && jdReadValue.GetJsonType() == JsonType.Array)
                {
                    if (jdReadValue.ValueAsArray().Count == 2)
                    {
                        if (jdReadValue[0].GetJsonType() == JsonType.Int)
                            tv.v0 = jdReadValue[0].ValueAsInt();
                        if (jdReadValue[1].GetJsonType() == JsonType.Int)
                            tv.v1 = jdReadValue[1].ValueAsInt();
                    }
                }
            }
            return tv;
        }

        //Resolution
        public Resolution VideoResolution
        {
            get
            {
                // Width and Height are read independently, so a section holding only Width still
                // returns that width, with Height left at its default.
                Resolution tmp = new Resolution();
                JsonData jd;
                if (ConfigManager.Instance.getPd("Resolution", out jd))
                {
                    if (jd["Width"] != null && jd["Width"].GetJsonType() == JsonType.Int)
                        tmp.Width = jd["Width"].ValueAsInt();
                    if (jd["Height"] != null && jd["Height"].GetJsonType() == JsonType.Int)
                        tmp.Height = jd["Height"].ValueAsInt();
                }
                return tmp;
            }
        }

        public int MaxBright
        {
            get
            {
                JsonData jd;
                if (ConfigManager.Instance.getPd("Common", out jd))
                {
                    if (jd["MaxBright"] != null && jd["MaxBright"].GetJsonType() == JsonType.Int)
                        return jd["MaxBright"].ValueAsInt();
                }
                // Returns 0 when the Common section or its MaxBright key is absent or not an int.
                return 0;
            }
        }


        //Zoom
        public TwoValue ZoomRange
        {
            get
            {
                return getLensRangeOrPos("ZoomRange");
            }
        }

        //Focus
        public TwoValue FocusRange
        {
            get
            {
                return getLensRangeOrPos("FocusRange");
            }
        }

        //Iris
        public E_IrisType IrisType
        {
            get
            {
                // Hall is the fallback. The string is matched to enum names ignoring case, and
                // text that matches none is caught and leaves Hall.
                E_IrisType type = E_IrisType.Hall;
                JsonData jd;
                if (ConfigManager.Instance.getPd("Lens", out jd))
                {
                    if (jd["IrisType"] != null && jd["IrisType"].GetJsonType() == JsonType.String)
                    {
                        try
                        {
                            type = (E_IrisType)Enum.Parse(typeof(E_IrisType), jd["IrisType"].ValueAsString(), true);

                        }
                        catch
                        {

                        }
                    }
                }
                return type;
            }
        }


        //Iris
        public TwoValue IrisRange
        {
            get
            {
                return getLensRangeOrPos("IrisRange");
            }
        }

        //Icr
        public bool IcrDirect
        {
            get
            {
                // Defaults to true, and only a JSON boolean overrides it, so a string such as
                // "false" is ignored.
                bool bDirect = true;
                JsonData jd;
                if (ConfigManager.Instance.getPd("Lens", out jd))
                {

                    if (jd["IcrDirect"] != null && jd["IcrDirect"].GetJsonType() == JsonType.Boolean)
                    {
                        bDirect = jd["IcrDirect"].ValueAsBoolean();
                    }
                }
                return bDirect;
            }
        }

        //PIPos
        public TwoValue PIPos
        {
            get
            {
                return getLensRangeOrPos("PIPos");
            }
        }

        //WidePos
        public TwoValue WidePos
        {
            get
            {
                return getLensRangeOrPos("WidePos");
            }
        }

        //TelePos
        public TwoValue TelePos
        {
            get
            {
                return getLensRangeOrPos("TelePos");
            }
        }

        /// <summary>
        /// Once set, IrisRangeChecked keeps that value for the life of the singleton; until then it
        /// mirrors IrisRange, read live from the pd table.
        /// </summary>
        bool _bIrisRangeChecked = false;

        //IrisRangeChecked
        TwoValue _IrisRangeChecked;
        public TwoValue IrisRangeChecked
        {
            get
            {
                if (_bIrisRangeChecked)
                    return _IrisRangeChecked;
                else
                    return getLensRangeOrPos("IrisRange");
            }
            set
            {
                _bIrisRangeChecked = true;
                _IrisRangeChecked = value;
            }
        }


        /// <summary>
        /// Starts at 0 and changes only on forward conversions; the reverse branch compares against
        /// it.
        /// </summary>
        int _lstConvertIris = 0;
        public int IrisConvert(int iris, bool dir)
        {
            // Both ranges are re-read from the pd table on every call. The clamps below keep iris
            // between v0 as lower bound and v1 as upper bound of each range.
            int IRIS_MAX = Instance.IrisRange.v0;
            int IRIS_MIN = Instance.IrisRange.v1;
            int CHECKED_IRIS_MAX = Instance.IrisRangeChecked.v0;
            int CHECKED_IRIS_MIN = Instance.IrisRangeChecked.v1;


            if (dir)
            {
                if (iris > IRIS_MIN)
                    iris = IRIS_MIN;
                if (iris < IRIS_MAX)
                    iris = IRIS_MAX;
                // The clamped raw value is remembered so that the reverse direction can hand it
                // back exactly when given its own forward result.
                _lstConvertIris = iris;
                // Integer division rounds down; e.g. raw 0..100 to checked 0..10 turns 57 into 5.
                // Equal v0 and v1 give v0 of the other range.
                iris = CHECKED_IRIS_MAX + (CHECKED_IRIS_MIN - CHECKED_IRIS_MAX) * (iris - IRIS_MAX) / Math.Max(IRIS_MIN - IRIS_MAX, 1);
                return iris;
            }
            else
            {
                if (iris > CHECKED_IRIS_MIN)
                    iris = CHECKED_IRIS_MIN;
                if (iris < CHECKED_IRIS_MAX)
                    iris = CHECKED_IRIS_MAX;
                //逆向转换的情况
                if (IrisConvert(_lstConvertIris, true) == iris)
                {
                    // The forward call above also clamps _lstConvertIris again under the current
                    // ranges and stores it before it is returned here.
                    return _lstConvertIris;
                }
                int iris_re = IRIS_MAX + (IRIS_MIN - IRIS_MAX) * (iris - CHECKED_IRIS_MAX) / Math.Max(CHECKED_IRIS_MIN - CHECKED_IRIS_MAX, 1);
                // For ranges whose v1 is above v0, the reverse result is rounded to the nearest
                // value, with exact halves going down. Take raw 0..10 and checked 0..3. Iris 2
                // gives 20/3 = 6 remainder 2; 2 exceeds 3/2 = 1, so 7 is returned. Iris 1 gives 3
                // remainder 1, which is not above 1, so the result stays 3.
                int mod = (IRIS_MIN - IRIS_MAX) * (iris - CHECKED_IRIS_MAX) % Math.Max(CHECKED_IRIS_MIN - CHECKED_IRIS_MAX, 1);
                if (mod > (CHECKED_IRIS_MIN - CHECKED_IRIS_MAX) / 2)
                {
                    iris_re++;
                }
                return iris_re;
            }
        }

    }
}
