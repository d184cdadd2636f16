/*
 * Exercises three separate rules: VSDiscoverParser.Deal rebuilding frames from a byte stream,
 * ConfigDeviceDiscover refusing bad search settings, and AssemblyMgr.StartArgsParse reading start
 * switches. Deal keeps unfinished bytes between calls and returns each completed frame's body, the
 * part after a 32-byte header, as a string. The settings and switch tests act on shared instances,
 * ConfigDeviceDiscover.Instance and the static AssemblyMgr.StartArguments.
 */
using System;
using System.Linq;
using System.Text;
using Toolkit.DeviceManager;
using Xunit;

namespace Toolkit.Tests
{
    /// <summary>
    /// The rules under the search: frame reassembly, the search settings and the start switches.
    /// </summary>
    public class DiscoverRulesTests
    {
        /// <summary>
        /// The search frame with its first 32 bytes cut off, read as ASCII, is what Deal should
        /// return for one whole search frame.
        /// </summary>
        static readonly string SEARCH_BODY = Encoding.ASCII.GetString(VSDiscoverParser.makeMsgSearch(), 32, VSDiscoverParser.makeMsgSearch().Length - 32);

        [Fact]
        public void DealReassemblesSplitAndJoinedFrames()
        {
            // A fresh parser starts with nothing buffered from earlier input.
            VSDiscoverParser parser = new VSDiscoverParser();
            byte[] frame = VSDiscoverParser.makeMsgSearch();

            // split inside the header, then inside the body
            Assert.Empty(parser.Deal(frame.Take(20).ToArray()));
            // At 50 bytes the 32-byte header is complete but the body is not, so Deal still
            // returns nothing.
            Assert.Empty(parser.Deal(frame.Skip(20).Take(30).ToArray()));
            // Only one body comes back, so the first 50 bytes were kept across the two earlier
            // calls.
            Assert.Equal(new[] { SEARCH_BODY }, parser.Deal(frame.Skip(50).ToArray()));

            byte[] config = VSDiscoverParser.makeMsgGetEncryptString("02:00:00:00:00:02");
            // Two frames in one buffer must come back as two messages.
            Assert.Equal(2, parser.Deal(frame.Concat(config).ToArray()).Count);
        }

        [Fact]
        public void DealDropsCorruptFramesAndResynchronises()
        {
            VSDiscoverParser parser = new VSDiscoverParser();
            byte[] frame = VSDiscoverParser.makeMsgSearch();
            byte[] badMagic = (byte[])frame.Clone();
            badMagic[5] = (byte)'X';
            byte[] badLength = (byte[])frame.Clone();
            // Changing byte 24 puts the header's two length fields out of agreement.
            badLength[24]++;
            byte[] tooLong = (byte[])frame.Clone();
            // 8161 goes into both length fields, so they agree and only the size itself can be
            // rejected.
            BitConverter.GetBytes(8161).CopyTo(tooLong, 16);
            BitConverter.GetBytes(8161).CopyTo(tooLong, 24);

            // The stream holds 8 junk bytes and three bad 32-byte headers before the good frame.
            // Deal must step past all of them and return just the one good body.
            byte[] stream = new byte[8].Concat(badMagic.Take(32)).Concat(badLength.Take(32)).Concat(tooLong.Take(32)).Concat(frame).ToArray();
            Assert.Equal(new[] { SEARCH_BODY }, parser.Deal(stream));
        }

        [Fact]
        public void SearchSettingsRefuseBadValues()
        {
            // The current settings are saved so the test can show that failed SetConfig calls
            // leave them unchanged.
            ConfigDeviceDiscover.Instance.GetConfig(out ConfigDeviceDiscover.Param before);
            ConfigDeviceDiscover.Param param = new ConfigDeviceDiscover.Param { bUnicast = true, strIPStart = "127.0.0.300", nIPNum = 0 };

            Assert.False(ConfigDeviceDiscover.Instance.SetConfig(param, out string msg));
            Assert.Equal("Invalid IP Address", msg);
            // With a valid address, the count of 0 is now the only fault.
            param.strIPStart = "127.0.0.2";
            Assert.False(ConfigDeviceDiscover.Instance.SetConfig(param, out msg));
            Assert.Equal("The number of IP should be between 1~1000", msg);
            param.nIPNum = 1001;
            Assert.False(ConfigDeviceDiscover.Instance.SetConfig(param, out msg));
            ConfigDeviceDiscover.Instance.GetConfig(out ConfigDeviceDiscover.Param after);
            Assert.Equal(before, after);
        }

        [Fact]
        public void StartArgsMatchWholeWordsInAnyCase()
        {
            // Switches match regardless of case.
            AssemblyMgr.StartArgsParse(new[] { "Debug", "QUERY_MODEL" });
            Assert.Equal((true, true), (AssemblyMgr.StartArguments.IsDebug, AssemblyMgr.StartArguments.IsQueryModel));
            // "-debug" is not a whole-word match, and empty or null entries must not throw. Both
            // flags drop back to false, so each parse starts from scratch.
            AssemblyMgr.StartArgsParse(new[] { "-debug", "", null });
            Assert.Equal((false, false), (AssemblyMgr.StartArguments.IsDebug, AssemblyMgr.StartArguments.IsQueryModel));
        }
    }
}
