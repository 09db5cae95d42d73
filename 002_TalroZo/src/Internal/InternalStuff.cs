/*
 * Decodes a base64 portrait for one player, runs hero detection on it and reports the result,
 * possibly null, to EntryPoint.OnPlayerHeroPicked. Invalid base64 or image data throws before any
 * report is made.
 */
using System;
using System.Drawing;
using System.IO;
using TalroZo.Util;

namespace TalroZo.Internal
{
    public class InternalStuff
    {
        public static void DetectPlayerHeroImpl(EntryPoint i_Entry, int i_PlayerId, string i_MessageNoPrefix)
        {
            byte[] imgBytes = Convert.FromBase64String(i_MessageNoPrefix);

            using (MemoryStream memStream = new MemoryStream(imgBytes))
            {
                using (Image heroImg = Image.FromStream(memStream))
                {
                    string detected = null;

                    // Before the first time in game, grayscale portraits are skipped and reported
                    // as null; after that, every portrait is run through detection.
                    if (!EntryPoint.BeforeFirstTimeIngame || !ImageRecognizer.IsImageGrayscale(heroImg))
                    {
                        detected = ImageRecognizer.DetectHero(heroImg);
                    }
                    memStream.Close();

                    i_Entry.OnPlayerHeroPicked(i_PlayerId, detected);
                }
            }
        }
    }
}
