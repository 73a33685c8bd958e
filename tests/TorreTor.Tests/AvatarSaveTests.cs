/*
 * Saves two looks through AvatarSaveService, lists them through a second instance to show they
 * were written to avatar_looks.json, deletes one by id, then damages the file and checks that a
 * further save or delete leaves it exactly as it is.
 */
using System.IO;
using TorreTor.World;
using UnityEngine;
using Xunit;

namespace TorreTor.Tests
{
    public class AvatarSaveTests : DataFolderTest
    {
        [Fact]
        public void LooksAreSavedListedAndDeleted()
        {
            var saves = new AvatarSaveService();
            var look = new AvatarAppearance { hairStyle = AvatarHairStyle.RoundBob, hairColor = Color.red, height = 1.2f };
            saves.Save("Party", look);
            // Changing the look after saving must not change the stored Party look, which is
            // checked below at 1.2.
            look.height = 0.8f;
            saves.Save("  ", look);

            var listed = new AvatarSaveService().List();
            // A blank name is saved as My Look.
            Assert.Equal(new[] { "My Look", "Party" }, listed.ConvertAll(l => l.name));
            Assert.Equal(1.2f, listed[1].appearance.height);
            Assert.Equal(Color.red, listed[1].appearance.hairColor);

            saves.Delete(listed[0].id);
            var left = saves.List();
            Assert.Single(left);
            Assert.Equal("Party", left[0].name);

            // A looks file that can't be read is not replaced by a save or a delete.
            string path = DataPath("TorreTor", "avatar_looks.json"), broken = Truncate(path);
            saves.Save("Other", look);
            saves.Delete(left[0].id);
            Assert.Equal(broken, File.ReadAllText(path));
        }
    }
}
