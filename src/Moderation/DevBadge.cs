using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>Gold name and a custom badge for players whose room property carries a signature that matches
    /// the room, their actor number and their account.</summary>
    internal static class DevBadge
    {
        // Public half of the pair the badge is signed with. Only ever verifies.
        private const string PublicKey = "<RSAKeyValue><Modulus>tWXR1GDv7vbpEEFWdLUWS4PF1mhuw1GX7F7DjAFTGEECAnl4Z4ghNsU5+bZaesOGFB3zgUNIfqCg0oB83ikb+GLT70bByGlJOwS+2M1ozuFRYjabwgPOaWN1nLFR6Buwj+o45j0DbPUTiDo9+OShv/W3aJNLOZ5TWwzwri4wstW0erWuDTncXWv64Qz1ZHqiZsKZbcHj05f2ASRefNdHCDGyhGhH4vydGk1DZkJ+b/WnZzAoxmODTkws3J9ZAxzqczTIM5qthPKyDWMCpT3UygsXJ2jW8Qacjv/rZiVsR/9NUpV0OaO65D+erALsRxqZ3L0t7g7zAx2tb/TrTgSaPQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Custom player property that carries the base64 signature.
        /// </summary>
        private const string PropertyKey = "ljp.dev";
        private const string SpriteName = "ljp_dev";

        // Looked up at run time, so a missing or different LoadImage leaves the badge picture out instead of
        // failing when the type loads.
        private static MethodInfo FindLoadImage()
        {
            foreach (MethodInfo candidate in typeof(ImageConversion).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (candidate.Name != "LoadImage") continue;
                try
                {
                    ParameterInfo[] args = candidate.GetParameters();
                    if (candidate.ReturnType == typeof(bool) && args.Length == 2 && args[0].ParameterType == typeof(Texture2D) && args[1].ParameterType == typeof(byte[]))
                        return candidate;
                }
                catch (System.TypeLoadException) { }
            }
            return null;
        }
        private static readonly MethodInfo LoadImage = FindLoadImage();
        /// <summary>
        /// Per actor: the signature last seen, whether it verified, and when it was checked.
        /// </summary>
        private static readonly Dictionary<int, (string Signature, bool Valid, float At)> Checked = new Dictionary<int, (string, bool, float)>();

        private static string _tag;

        /// <summary>What to put in front of a developer's name: their badge picture when it could be turned into a font
        /// character, or a plain green stand-in when it could not.</summary>
        internal static string Tag
        {
            // Built once. A failed sprite build falls back to the text tag for the rest of the
            // session.
            get { return _tag ?? (_tag = MakeSprite() ? "<sprite name=\"" + SpriteName + "\">" : "<color=#28ff3c><b>(LJ+)DEV</b></color>"); }
        }

        /// <summary>The picture is embedded rather than shipped as a loose file, so the mod stays a single DLL.
        /// It becomes a font character the first time the tag is needed.</summary>
        private static bool MakeSprite()
        {
            try
            {
                byte[] pixels;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LateJoinPlus.dev-badge.png"))
                {
                    if (stream == null) return false;
                    pixels = new byte[stream.Length];
                    int got = 0;
                    // Read can return fewer bytes than asked for, so reading repeats until the
                    // buffer is full or the stream ends.
                    while (got < pixels.Length)
                    {
                        int n = stream.Read(pixels, got, pixels.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                }
                // The 2×2 size is only a starting point. LoadImage replaces it with the image's
                // own size.
                Texture2D sheet = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { sheet, pixels })) return false;
                sheet.filterMode = FilterMode.Bilinear;
                sheet.wrapMode = TextureWrapMode.Clamp;

                TMPro.TMP_SpriteAsset chat = TMPro.TMP_Settings.defaultSpriteAsset;
                // Uses the shader of the default sprite asset so the badge renders like other
                // sprites. Without one, it looks up the TextMeshPro sprite shader by name.
                Shader shader = chat != null && chat.material != null ? chat.material.shader : Shader.Find("TextMeshPro/Sprite");
                if (shader == null) return false;

                TMPro.TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMPro.TMP_SpriteAsset>();
                asset.name = "LateJoinPlus DEV badge";
                typeof(TMPro.TMP_SpriteAsset).GetField("m_Version", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(asset, "1.1.0");
                asset.spriteSheet = sheet;
                asset.material = new Material(shader) { mainTexture = sheet };
                // The glyph sits 0.88 of its height above the baseline and advances 1.08 of its
                // width. A 64×64 image gives 56.32 and 69.12.
                TMPro.TMP_SpriteGlyph glyph = new TMPro.TMP_SpriteGlyph(0, new UnityEngine.TextCore.GlyphMetrics(sheet.width, sheet.height, 0, sheet.height * 0.88f, sheet.width * 1.08f), new UnityEngine.TextCore.GlyphRect(0, 0, sheet.width, sheet.height), 1, 0);
                // A private-use code point. The name is what the sprite tag in Tag looks up.
                TMPro.TMP_SpriteCharacter character = new TMPro.TMP_SpriteCharacter(0xE000u, asset, glyph) { name = SpriteName };
                asset.spriteGlyphTable.Add(glyph);
                asset.spriteCharacterTable.Add(character);
                // Without rebuilding the lookup tables, the new character's name is not found.
                asset.UpdateLookupTables();

                // Added as a fallback so existing sprites stay untouched. With no default asset,
                // the badge asset becomes the default.
                if (chat != null) (chat.fallbackSpriteAssets ?? (chat.fallbackSpriteAssets = new List<TMPro.TMP_SpriteAsset>())).Add(asset);
                else
                {
                    FieldInfo d = typeof(TMPro.TMP_Settings).GetField("m_defaultSpriteAsset", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (d == null || TMPro.TMP_Settings.instance == null) return false;
                    d.SetValue(TMPro.TMP_Settings.instance, asset);
                }
                return true;
            }
            catch (Exception e) { Log.Debug("DEV badge picture: " + e.Message); return false; }
        }

        // Length of a base64 RSA-2048 signature.
        private const int NoteLength = 344;

        private static string Message(string room, int actor, string userId)
        {
            // The signed text ties the badge to the room name, actor number and account, so a
            // value copied into another room, seat or account does not verify.
            return "LJP-DEV|" + room + "|" + actor + "|" + userId;
        }

        private static string _room;

        internal static bool Is(int actor)
        {
            Photon.Realtime.Room room = Photon.Pun.PhotonNetwork.CurrentRoom;
            Photon.Realtime.Player p = room?.GetPlayer(actor);
            object raw;
            if (p == null || !p.CustomProperties.TryGetValue(PropertyKey, out raw)) return false;
            string signature = raw as string;
            // Values of the wrong length are rejected before any decoding or crypto.
            if (signature == null || signature.Length != NoteLength || string.IsNullOrEmpty(p.UserId)) return false;
            // Actor numbers restart in each room, so cached results are dropped when the room
            // changes.
            if (room.Name != _room) { _room = room.Name; Checked.Clear(); }
            float now = Time.unscaledTime;
            (string Signature, bool Valid, float At) seen;
            // An unchanged signature reuses its cached result. A changed one counts as invalid
            // until RecheckSeconds have passed since the last check. A new value within 10 s
            // returns false.
            if (Checked.TryGetValue(actor, out seen) && (seen.Signature == signature || now - seen.At < RecheckSeconds))
                return seen.Signature == signature && seen.Valid;

            bool ok = false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // Bad base64 or a malformed signature throws. The catch leaves ok false.
                    ok = rsa.VerifyData(Encoding.UTF8.GetBytes(Message(room.Name, actor, p.UserId)), new SHA256CryptoServiceProvider(), Convert.FromBase64String(signature));
                }
            }
            catch { }
            // Remember even a failure, so looking up a dozen name tags a frame is not a dozen signature checks a frame
            Checked[actor] = (signature, ok, now);
            return ok;
        }

        /// <summary>Signed match between the player's steam id and their photon account, so taking the note off someone else
        /// is not enough.</summary>
        internal static bool IsAvatar(PlayerAvatar avatar)
        {
            if (avatar == null || avatar.photonView == null) return false;
            int actor = avatar.photonView.OwnerActorNr;
            if (!Is(actor)) return false;
            string steam = LateJoinPlus.Guard.Guard.SteamIdRef(avatar);
            string account = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.UserId;
            // Is has already verified the signature over the photon UserId. Here the avatar's
            // steam id must equal that same account.
            return !string.IsNullOrEmpty(steam) && steam == account;
        }

        // The avatar's own name field.
        private static readonly FieldInfo PlayerNameField = Reflect.Field(typeof(PlayerAvatar), "playerName");

        internal static string PlainName(PlayerAvatar avatar)
        {
            return Reflect.Get<string>(PlayerNameField, avatar) ?? "";
        }

        internal static string Named(int actor, string name)
        {
            if (!Is(actor)) return name;
            Color unused;
            // When NameColors.For returns true, the name keeps its existing colouring. Otherwise
            // it is shown in gold.
            return Tag + " " + (NameColors.For(actor, out unused) ? name : "<color=#ffd84a>" + name + "</color>");
        }

        /// <summary>How long a player's changed signature is treated as invalid before it is checked again.</summary>
        private const float RecheckSeconds = 10f;

        internal static void Tick()
        {
        }
    }
}
