/*
 * Checks the key dialog against a real env file in a fresh temp profile. The tests cover how the
 * file is parsed into the inputs, secret generation, password masking, and a too-short secret
 * blocking the save. Inputs maps env keys to the dialog's text boxes, and Find looks controls up
 * by caption.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ObraTo.Tests
{
    public class ApiSettingsDialogTests
    {
        /// <summary>
        /// Writes the text as the env file in a fresh temp profile and returns its path.
        /// </summary>
        private static string WriteEnv(string text)
        {
            string path = Path.Combine(TestSupport.UseTempProfile(), ".env.bridge.local");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadsFileSkippingCommentsStrippingQuotesAndLaterKeyWins()
        {
            // Expected results: the commented TEMU_APP_SECRET line is skipped, so that field stays
            // empty. Surrounding quotes are removed while the = inside "k=v" survives. The second
            // BRIDGE_PORT, 4001, replaces the first.
            string path = WriteEnv("# TEMU_APP_SECRET=commented\nBRIDGE_PORT=4000\n" +
                "TEMU_APP_KEY=\"k=v\"\nCOUPANG_WING_VENDOR_ID='A00123456'\nBRIDGE_PORT=4001\n");
            using (ApiSettingsDialog dialog = new ApiSettingsDialog(path, null, null))
            {
                Assert.Equal("4001", TestSupport.Inputs(dialog)["BRIDGE_PORT"].Text);
                Assert.Equal("k=v", TestSupport.Inputs(dialog)["TEMU_APP_KEY"].Text);
                Assert.Equal("A00123456", TestSupport.Inputs(dialog)["COUPANG_WING_VENDOR_ID"].Text);
                Assert.Equal("", TestSupport.Inputs(dialog)["TEMU_APP_SECRET"].Text);
            }
        }

        [Fact]
        public void GeneratesHexSecretAndUnmasksOnlySecretFields()
        {
            using (ApiSettingsDialog dialog = new ApiSettingsDialog(WriteEnv(""), null, null))
            {
                // PerformClick acts only on a visible, enabled button, so the dialog is shown
                // first.
                dialog.Show();
                TestSupport.Find<Button>(dialog, "64자리 자동생성").PerformClick();
                Assert.Matches("^[0-9a-f]{64}$", TestSupport.Inputs(dialog)["MARKET_BRIDGE_SECRET"].Text);

                // Only secret fields start masked; the check box then unmasks every input.
                Assert.True(TestSupport.Inputs(dialog)["TEMU_APP_SECRET"].UseSystemPasswordChar);
                Assert.False(TestSupport.Inputs(dialog)["TEMU_APP_KEY"].UseSystemPasswordChar);
                TestSupport.Find<CheckBox>(dialog, "비밀키 표시").Checked = true;
                foreach (TextBox tb in TestSupport.Inputs(dialog).Values) Assert.False(tb.UseSystemPasswordChar);
            }
        }

        [Fact]
        public void ShortSecretAfterTrimmingWritesNothing()
        {
            string path = Path.Combine(TestSupport.UseTempProfile(), ".env.bridge.local");
            using (ApiSettingsDialog dialog = new ApiSettingsDialog(path, null, null))
            {
                dialog.Show();
                // After trimming this is 15 characters; StudioTests saves a 16-character secret
                // successfully.
                TestSupport.Inputs(dialog)["MARKET_BRIDGE_SECRET"].Text = "   0123456789abcde   ";
                bool warned = false;
                // Registered before the click, since the warning box appears during it.
                TestSupport.WhenShown("입력 확인", delegate(Form box) { warned = true; box.Close(); });
                TestSupport.Find<Button>(dialog, "저장 후 재시작").PerformClick();

                Assert.True(warned);
                Assert.False(dialog.Saved);
                // The file did not exist before, so this shows nothing was written.
                Assert.False(File.Exists(path));
            }
        }
    }
}
