/*
 * Maps a hero portrait image to a hero name by comparing its average hash against a fixed table of
 * per-hero hashes. DetectHero hashes the image and answers from a static cache when it can. It
 * then rejects empty or black slot boxes and scans the table for the closest hash, which must pass
 * a threshold. It strips the arcana suffix and caches the result by hash. IsImageGrayscale is a
 * separate check that samples random pixels to tell whether a portrait has no colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalroZo.Util;

namespace TalroZo.Internal
{
    public class ImageRecognizer
    {
        /// <summary>
        /// Alternate-look entries carry this suffix so they report the same name as the base hero.
        /// </summary>
        private const string ArcanaSuffix = "_ARCANA";

        /// <summary>
        /// Hash templates for a hero slot that shows no hero; a close match to either means there
        /// is nothing to detect.
        /// </summary>
        private const ulong k_NoHeroConnected = 35887507618889599; // initial hash for hero slots on DotaTV
        private const ulong k_NoHeroDisconnected = 35887507618889599; // hash for hero slots after a player disconnects
        /// <summary>
        /// Template for an all-black hero box, checked before anything else in DetectHero.
        /// </summary>
        private const ulong k_BlackHeroBoxHash =  18446744073709551615;

        /// <summary>
        /// All thresholds use the same scale as ImageHashing.Similarity, where DetectHero treats
        /// 100 as an exact match; puck needs a stricter score than other heroes.
        /// </summary>
        private const double k_MinimumSimilarityAllowedForHeroBoxTemplates = 97;
        private const double k_MinimumSimilarityAllowedForHeroes = 80;
        private const double k_MinimumSimilarityAllowedForPuck = 90;

        /// <summary>
        /// Cache for known fast-retrieval values
        /// </summary>
        private static readonly Dictionary<ulong, string> s_SuccessfulDetections = new Dictionary<ulong, string>();

        /// <summary>
        /// Keys are hero slugs, some with the arcana suffix for an alternate look; values are the
        /// average hashes matched against a portrait's hash.
        /// </summary>
        private static readonly Dictionary<string, ulong> s_HeroHashes = new Dictionary<string, ulong>
            {
                {"abaddon", 2021605232100204544},
                { "alchemist",  506381623801377063 },
                { "ancient-apparition", 584478786734477175 },
                { "anti-mage", 872605651278356961 },
                { "arc-warden", 2170202977495555100 },
                { "axe",  868859303617316097 },
                { "bane",  1755414827557588751 },
                { "batrider", 1094181118867328716 },
                { "beastmaster" , 17357685428996426240 },
                { "bloodseeker" , 9495778137565389639 },
                { "bounty-hunter",  9006210227868405263 },
                { "brewmaster",  1085111440136015631 },
                { "bristleback", 3490417728860871033 },
                { "broodmother", 2251587879044775940 },
                { "centaur-warrunner", 80852854341663784 },
                { "chaos-knight",  873169252109566148 },
                { "chen", 3710815903970427394 },
                { "clinkz", 26173866214563679 },
                { "clockwerk", 868099744935583263 },
                { "crystal-maiden", 21405758321978749 },
                { "crystal-maiden_ARCANA" , 17802705870749543 },
                { "dark-seer",  7817401213209283596 },
                { "dazzle",  508694616825859855 },
                { "death-prophet", 2179530284603736835 },
                { "disruptor", 4358424769870724735 },
                { "doom", 607107306507665150 },
                { "dragon-knight", 540290665682055217 },
                { "drow-ranger",  2913387222499211579 },
                { "earth-spirit", 2197748475370412120 },
                { "earthshaker", 4070264623408234271 },
                { "elder-titan", 89273109222996283 },
                { "ember-spirit", 8375631221148761919 },
                { "enchantress", 872638661502176780 },
                { "enigma", 8789322203628896513 },
                { "faceless-void", 2170206220519883780 },
                { "gyrocopter", 1745277247578537807 },
                { "huskar", 1746336917005172339 },
                { "invoker", 2034567361075117084 },
                { "io" , 1746337260875054204 },
                { "jakiro", 4051120048762837227 },
                { "juggernaut", 16788573873392111824 },
                { "keeper-of-the-light", 610370208321271932 },
                { "kunkka", 1738133956207298503 },
                { "legion-commander", 15923880404768791580 },
                { "legion-commander_ARCANA" , 8680756718826635038 },
                { "leshrac", 438606450781061102 },
                { "lich", 3692739755390474621 },
                { "lifestealer", 2179309503309737670 },
                { "lina", 1168816312051269495 },
                { "lina_ARCANA", 4557430884486887472 },
                { "lion", 1098666374976183065 },
                { "lone-druid", 452347086382761734 },
                { "luna", 2046523420277113 },
                { "lycan", 868664892832226846 },
                { "magnus", 2179530147282945574 },
                { "medusa" , 15626502224437853368 },
                { "meepo", 3188054026781396783 },
                { "mirana", 17363893280952088792 },
                { "morphling" , 13889313236655208166 },
                { "naga-siren", 584426494986452606 },
                { "natures-prophet" , 16068523358425716760 },
                { "necrophos" , 751588929206452095 },
                { "night-stalker" , 868647232745174643 },
                { "nyx-assassin" , 2026372575850269724 },
                { "ogre-magi" , 16068825740010913792 },
                { "omniknight", 220429608072185607 },
                { "oracle", 1017566259840822831 },
                { "outworld-devourer", 22076540445466399 },
                { "phantom-assassin" , 873168631532306286 },
                { "phantom-assassin_ARCANA" , 7009790764293492685 },
                { "phantom-lancer" , 4070267236306712824 },
                { "phoenix" , 14411483381676179464 },
                { "puck", 179932033814855551 },
                { "pudge", 881648339512997936 },
                { "pugna" , 890688520223670143 },
                { "queen-of-pain", 1449064087162723356 },
                { "razor", 1089623853845143817 },
                { "riki", 434041071525064302 },
                { "rubick", 3404509306582819173 },
                { "sand-king", 2043645213647178796 },
                { "shadow-demon", 3461668452380479 },
                { "shadow-fiend", 34615367006293516 },
                { "shadow-fiend_ARCANA" , 1593737809965817631 },
                { "shadow-shaman", 53746266922485511 },
                { "silencer",  643142726298922208 },
                { "skywrath-mage", 1044640543918464831 },
                { "slardar", 8754843169395841049 },
                { "slark", 221551015213693001 },
                { "sniper", 441158284402951966 },
                { "spectre" , 18230288164854104064 },
                { "spirit-breaker" , 2251551453142064148 },
                { "storm-spirit" , 6821904799136892 },
                { "sven" , 1085120241348642825 },
                { "techies" , 8138256176307711751 },
                { "techies_ARCANA" , 4557430888781981184 },
                { "templar-assassin" , 1764422017954483854 },
                { "terrorblade" , 16956798754770639 },
                { "terrorblade_ARCANA" , 461186021021671197 },
                { "tidehunter" , 1169879303635959149 },
                { "timbersaw" , 1012771698747797068 },
                { "tinker" , 4358495413489894412 },
                { "tiny" , 4287272893680911107 },
                { "treant-protector" , 33915803002617374 },
                { "troll-warlord" , 8681889250300224839 },
                { "tusk" , 506443299800691459 },
                { "undying" , 14938175011801728773 },
                { "ursa" , 18013259363640164416 },
                { "vengeful-spirit" , 6655861608050724367 },
                { "venomancer" , 2170206215664438814 },
                { "viper" , 18302487285444129820 },
                { "visage" , 6980826799334815868 },
                { "warlock" , 3467807354783521753 },
                { "weaver",  1089623853104041247 },
                { "windranger",  890723504467271246 },
                { "winter-wyvern" , 5511313043355555703 },
                { "witch-doctor" , 17941488227468452902 },
                { "wraith-king" , 2026405686257916956 },
                { "zeus" , 3492958610323879221 },
                { "zeus_ARCANA" , 1022051507764133070 },
            };

        /// <summary>
        /// Instance wrapper that sets up the shared ImageHashing state used by the static methods
        /// below.
        /// </summary>
        public void Initialize()
        {
            ImageHashing.Initialize();
        }

        /// <summary>
        /// Returns the hero slug for a portrait, or null when the slot is empty or no table entry
        /// is close enough.
        /// </summary>
        public static string DetectHero(Image i_HeroImg)
        {
            ulong hash = ImageHashing.AverageHash(i_HeroImg);

            // A cache hit returns at once, so the empty-box checks and the table scan run only for
            // hashes not yet matched.
            if (s_SuccessfulDetections.ContainsKey(hash))
            {
                return s_SuccessfulDetections[hash];
            }

            // bestMatch starts empty; if no entry scores above 0, biggestSimilarity stays 0 and
            // fails the threshold below, so null is returned.
            double biggestSimilarity = 0;
            string bestMatch = "";

            // first make sure it's not an empty hero box
            if (ImageHashing.Similarity(hash, k_BlackHeroBoxHash) >= k_MinimumSimilarityAllowedForHeroBoxTemplates)
            {
                return null;
            }

            if (ImageHashing.Similarity(hash, k_NoHeroConnected) >= k_MinimumSimilarityAllowedForHeroBoxTemplates || ImageHashing.Similarity(hash, k_NoHeroDisconnected) >= k_MinimumSimilarityAllowedForHeroBoxTemplates)
            {
                return null;
            }

            foreach (KeyValuePair<string, ulong> hero in s_HeroHashes)
            {
                double similarity = ImageHashing.Similarity(hash, hero.Value);

                // Strict comparison keeps the first-enumerated entry on ties; a score of 100 ends
                // the scan early since nothing can beat it.
                if (similarity > biggestSimilarity)
                {
                    biggestSimilarity = similarity;
                    bestMatch = hero.Key;

                    if (similarity == 100)
                    {
                        break;
                    }
                }
            }

            // For example, a best match of "puck" at 85 is rejected (needs 90), while
            // "lina_ARCANA" at 85 passes the 80 bar and becomes "lina".
            double minimumSimilarityAllowed = bestMatch == "puck" ? k_MinimumSimilarityAllowedForPuck : k_MinimumSimilarityAllowedForHeroes;

            if (biggestSimilarity < minimumSimilarityAllowed)
            {
                return null;
            }

            // remove suffixes for arcana heroes, etc.
            string heroName = bestMatch.Replace(ArcanaSuffix, "");

            if (string.IsNullOrEmpty(heroName))
            {
                return null;
            }

            // A failed cache insert is only logged; the detected name is still returned to the
            // caller.
            try
            {
                if (!s_SuccessfulDetections.ContainsKey(hash))
                {
                    s_SuccessfulDetections.Add(hash, heroName);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format("Failed to insert detection {0} with hash {1} to cache: {2}", heroName, hash, ex));
            }

            return heroName;
        }

        /// <summary>
        /// Returns true when 80 randomly sampled pixels show, on average, at most 1 unit of total
        /// channel deviation from their own grey mean.
        /// </summary>
        public static bool IsImageGrayscale(Image i_Image)
        {
            double averaged = 0;
            using (Bitmap bmpTest = new Bitmap(i_Image))
            {
                // Seeded from the low 16 bits of the clock tick count, so different calls sample
                // different pixels.
                Random rnd = new Random((int)DateTime.Now.Ticks & 0xFFFF);
                for (int x = 0; x < 80; x++)
                {
                    // Samples stay 5 pixels inside each edge; Random.Next throws if the width or
                    // height is below 10, because the upper bound would fall below the lower one.
                    Color clr = bmpTest.GetPixel(rnd.Next(5, i_Image.Width - 5), rnd.Next(5, i_Image.Height - 5));
                    double red = clr.R, green = clr.G, blue = clr.B;
                    double mean = (red + green + blue) / 3;
                    averaged += Math.Abs(mean - red);
                    averaged += Math.Abs(mean - green);
                    averaged += Math.Abs(mean - blue);
                }
                // For example, pixels like (100,100,103) have mean 101 and deviation 1+1+2=4; if
                // every sample looked like that the average would be 4 and the image would not
                // count as grayscale.
                averaged /= 80;

                return (averaged <= 1);
            }
        }
    }
}
