using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class AppConfigTests
    {
        /// <summary>
        /// A fixed key string gives the same key on every run. Any other string gives a different
        /// key, which the wrong-key test relies on.
        /// </summary>
        static readonly byte[] Key = MilelixAppConfig.KeyFrom("0f8fad5b-d9cb-469f-a165-70867728950e");

        [Fact]
        public void EncryptedConfigRoundTripsThroughTheCipherAndZstd()
        {
            string text = "[options]\nwhitelist = '10.0.0.1'\n";
            byte[] file = MilelixAppConfig.Encode(text, true, Key);
            Assert.True(file.Take(MilelixAppConfig.EncryptedMark.Length).SequenceEqual(MilelixAppConfig.EncryptedMark));
            // The sealed file must not carry the option text in readable form.
            Assert.DoesNotContain("whitelist", Encoding.UTF8.GetString(file));
            bool encrypted;
            Assert.Equal(text, MilelixAppConfig.Decode(file, Key, out encrypted));
            Assert.True(encrypted);
        }

        [Fact]
        public void MarkedFileWithAnotherMachinesKeyIsAnError()
        {
            byte[] file = MilelixAppConfig.Encode("a = 1", true, Key);
            bool encrypted;
            // A marked file that does not open with this key is an error. It does not fall back to
            // plain text.
            Assert.Throws<InvalidDataException>(() => MilelixAppConfig.Decode(file, MilelixAppConfig.KeyFrom("other"), out encrypted));
        }

        [Fact]
        public void UnmarkedSealedBodyAndPlainTextBothOpen()
        {
            bool encrypted;
            // With the mark stripped, the bare sealed body must still open and report encrypted.
            byte[] sealedBody = MilelixAppConfig.Encode("x = 'y'", true, Key).Skip(MilelixAppConfig.EncryptedMark.Length).ToArray();
            Assert.Equal("x = 'y'", MilelixAppConfig.Decode(sealedBody, Key, out encrypted));
            Assert.True(encrypted);
            Assert.Equal("plain = 'text, long enough for a tag'", MilelixAppConfig.Decode(Encoding.UTF8.GetBytes("plain = 'text, long enough for a tag'"), Key, out encrypted));
            Assert.False(encrypted);
        }

        [Fact]
        public void SetOptionRewritesInsertsAndAppends()
        {
            bool changed;
            // The rewrite keeps the indentation and the CRLF endings but drops the trailing
            // comment.
            string rewritten = MilelixAppConfig.SetOption("[options]\r\n  whitelist = '1.2.3.4' # old\r\n[other]\r\n", "whitelist", "", out changed);
            Assert.True(changed);
            Assert.Equal("[options]\r\n  whitelist = ''\r\n[other]\r\n", rewritten);

            string same = "[options]\nwhitelist = ''\n";
            // An unchanged value returns the very same string instance, so callers can tell that
            // nothing needs writing.
            Assert.Same(same, MilelixAppConfig.SetOption(same, "whitelist", "", out changed));
            Assert.False(changed);

            // A new key goes after the last assignment in [options], ahead of the blank line. With
            // no [options] section, one is appended after a blank line.
            Assert.Equal("[options]\na = 'b'\nk = 'v'\n\n[x]\n", MilelixAppConfig.SetOption("[options]\na = 'b'\n\n[x]\n", "k", "v", out changed));
            Assert.Equal("a = 1\n\n[options]\nk = 'v'\n", MilelixAppConfig.SetOption("a = 1", "k", "v", out changed));
            // A value holding a single quote cannot be written as a literal string, so it is
            // refused.
            Assert.Throws<ArgumentException>(() => MilelixAppConfig.SetOption("", "k", "it's", out changed));
        }

        [Fact]
        public void GetOptionReadsTheLastAssignmentAndRefusesRootOptions()
        {
            // The last assignment in [options] wins and a double-quoted value reads the same. Keys
            // under other sections are ignored.
            Assert.Equal("b", MilelixAppConfig.GetOption("[options]\nk = 'a'\nk = \"b\" # c\n[z]\nk = 'z'\n", "k"));
            Assert.Null(MilelixAppConfig.GetOption("k = 'a'\n", "k"));
            // A dotted root key reaching into options is refused rather than read as absent. An
            // unclosed multi-line literal is refused too.
            Assert.Throws<InvalidDataException>(() => MilelixAppConfig.GetOption("options.k = 'a'\n", "k"));
            Assert.Throws<InvalidDataException>(() => MilelixAppConfig.GetOption("[options]\nk = '''open\n", "k"));
        }

        [Fact]
        public void ButtonCaptionsAndReferencesCarryPersianNumbers()
        {
            Assert.Equal("۱۲ ـ x", MilelixButtonNumbers.Caption(12, "x"));
            Assert.Equal("دکمه ۵ «بررسی و اصلاح DNS»", MilelixButtonNumbers.Ref(MilelixButtonId.CheckDns));
            Assert.True(MilelixButtonNumbers.MentionsTool("see " + MilelixButtonNumbers.Ref(MilelixButtonId.InstallerFolder)));
            Assert.False(MilelixButtonNumbers.MentionsTool(MilelixButtonNumbers.Ref(MilelixButtonId.Run)));
            using (System.Windows.Forms.Button b = new System.Windows.Forms.Button { Text = "a" })
            {
                // Bind keeps the number in front of any text set later and copies the result into
                // AccessibleName.
                MilelixButtonNumbers.Bind(b, 3);
                b.Text = "b";
                Assert.Equal("۳ ـ b", b.Text);
                Assert.Equal(b.Text, b.AccessibleName);
            }
        }
    }
}
