/*
 * Mutable record of one upgrade's outcome: a state, a text description, a progress value and
 * elapsed milliseconds, which can be passed to the AsyncCallback delegate. The constructor calls
 * Reset, so a new instance and a reset one both start at None with empty text and zero counts.
 */
using System;


namespace Toolkit.UpgradeTool
{
    /// <summary>
    /// 结果传参类
    /// </summary>
    public class UpgradeResult
    {
        //升级结果
        public enum UpgradeState
        {
            None,
            Running,
            Success,
            Fail,
            Abort,
        }
        //返回结果之后的响应
        public delegate void AsyncCallback(UpgradeResult UpgradeResult);
        
        private UpgradeState _state;
        private string _description = "";
        /// <summary>
        /// The 0–100 range is not enforced; the Progress setter stores any int.
        /// </summary>
        private int _progress = 0;          // 0 -- 100
        private int _useMillSecond = 0;

        // 构造函数
        public UpgradeResult()
        {
            this.Reset();
        }

        public void Reset()
        {
            _state = UpgradeState.None;
            _description = "";
            _progress = 0;
            _useMillSecond = 0;
        }

        public UpgradeState State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public int Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }
        public int UseMillSecond
        {
            get { return _useMillSecond; }
            set { _useMillSecond = value; }
        }
    }
}
