/*
 * Shows SaveForm modally with fixed inputs, answers it from its Shown event and checks the public
 * fields left behind by each of its three buttons.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace OpenProgram2010.Tests
{
    public class SaveFormTests
    {
        static SaveForm Answer(Action<SaveForm> answer)
        {
            SaveForm f = new SaveForm { showFilename = "brev.txt", sFilename = "/tmp/brev.txt", filesize = 2048, SaveType = 1 };
            // Shown comes after Load, so the answer changes controls after Load's preselection;
            // ShowDialog returns when the click closes the form.
            f.Shown += (s, e) => answer(f);
            f.ShowDialog();
            return f;
        }

        static void Click(Form f, string button)
        {
            ((Button)f.Controls[button]).PerformClick();
        }

        [Fact]
        public void AnswersComeBackThroughItsButtons()
        {
            SaveForm f = Answer(s =>
            {
                s.Controls["textBox1"].Text = "Ny inledning";
                ((RadioButton)s.Controls["radioButton2"]).Checked = true;
                ((CheckBox)s.Controls["checkBox1"]).Checked = true;
                Click(s, "button1");
            });
            Assert.False(f.Avbryt);
            Assert.Equal("Ny inledning", f.VersionComment);
            Assert.Equal(2, f.SaveType);
            Assert.True(f.DontAskAgain);

            // button3 sets only NeverSave, so Avbryt keeps its initial true.
            f = Answer(s => Click(s, "button3"));
            Assert.True(f.Avbryt);
            Assert.True(f.NeverSave);

            // button2 only closes the form, so Avbryt and NeverSave both keep their initial
            // values.
            f = Answer(s => Click(s, "button2"));
            Assert.True(f.Avbryt);
            Assert.False(f.NeverSave);
        }
    }
}
