using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace LateJoinPlus.Moderation;

/// The LateJoinPlus developer badge: the custom emblem before a dev's name, on every install.
/// It proves itself, because a claimer signs their room, actor and user ID with the dev's
/// private key and publishes that signature as a player property. Everyone else checks it
/// with the public key below and, on a match, shows the badge for that player. The matching
/// private key is not part of the mod.
internal static class DevBadge
{
    private const string PropertyKey = "ljp.dev";

    private const string PublicKey = "<RSAKeyValue><Modulus>tWXR1GDv7vbpEEFWdLUWS4PF1mhuw1GX7F7DjAFTGEECAnl4Z4ghNsU5+bZaesOGFB3zgUNIfqCg0oB83ikb+GLT70bByGlJOwS+2M1ozuFRYjabwgPOaWN1nLFR6Buwj+o45j0DbPUTiDo9+OShv/W3aJNLOZ5TWwzwri4wstW0erWuDTncXWv64Qz1ZHqiZsKZbcHj05f2ASRefNdHCDGyhGhH4vydGk1DZkJ+b/WnZzAoxmODTkws3J9ZAxzqczTIM5qthPKyDWMCpT3UygsXJ2jW8Qacjv/rZiVsR/9NUpV0OaO65D+erALsRxqZ3L0t7g7zAx2tb/TrTgSaPQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string SpriteName = "ljp_dev";

    private static MethodInfo FindLoadImage()
    {
        // The overload is found by signature through reflection, so it works whichever assembly
        // defines LoadImage.
        foreach (var m in typeof(ImageConversion).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            if (m.Name != "LoadImage") continue;
            try
            {
                var p = m.GetParameters();
                if (m.ReturnType == typeof(bool) && p.Length == 2 && p[0].ParameterType == typeof(Texture2D) && p[1].ParameterType == typeof(byte[]))
                    return m;
            }
            catch (TypeLoadException) { /* an overload whose parameter types can't load is not the one wanted */ }
        }
        return null;
    }
    private static readonly MethodInfo LoadImage = FindLoadImage();

    private static readonly FieldInfo PlayerNameField = Reflect.Field(typeof(PlayerAvatar), "playerName");

    // The tag the badge shows: the picture shipped in the mod, made into a TMP sprite, or
    // coloured letters when the sprite can't be made.
    private static string _tag;
    /// <summary>
    /// Built once; every later call reuses the first result, sprite or letters.
    /// </summary>
    internal static string Tag => _tag ?? (_tag = MakeSprite() ? "<sprite name=\"" + SpriteName + "\">" : "<color=#28ff3c><b>(LJ+)DEV</b></color>");

    private static bool MakeSprite()
    {
        try
        {
            byte[] png;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LateJoinPlus.dev-badge.png"))
            {
                if (s == null) return false;
                png = new byte[s.Length];
                // A stream may return fewer bytes than asked for, so reading repeats until the
                // buffer is full or the stream ends.
                for (var i = 0; i < png.Length;)
                {
                    var n = s.Read(png, i, png.Length - i);
                    if (n <= 0) break;
                    i += n;
                }
            }
            // LoadImage resizes the texture to the picture, so the starting 2x2 size does not
            // matter.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { tex, png })) return false;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // The shader of the game's default sprite asset, or TMP's own sprite shader when that
            // asset has no material; without either, the letters are used.
            var deflt = TMP_Settings.defaultSpriteAsset;
            var shader = deflt != null && deflt.material != null
                ? deflt.material.shader
                : Shader.Find("TextMeshPro/Sprite");
            if (shader == null) return false;
            var sprites = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            sprites.name = "LateJoinPlus DEV badge";
            // Version 1.1 is what makes TMP look a sprite up by name instead of by the numeric id
            // these runtime assets cannot reliably be given.
            typeof(TMP_SpriteAsset).GetField("m_Version", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(sprites, "1.1.0");
            sprites.spriteSheet = tex;
            sprites.material = new Material(shader) { mainTexture = tex };
            // The glyph puts the picture's top at 0.88 of its height above the baseline and moves
            // on by 1.08 of its width, which leaves a small gap before the name.
            var glyph = new TMP_SpriteGlyph(0, new GlyphMetrics(tex.width, tex.height, 0f, tex.height * 0.88f, tex.width * 1.08f),
                new GlyphRect(0, 0, tex.width, tex.height), 1f, 0);
            // 57344 (U+E000) lies in Unicode's private use area, so it cannot clash with real text.
            var character = new TMP_SpriteCharacter(57344, sprites, glyph) { name = SpriteName };
            sprites.spriteGlyphTable.Add(glyph);
            sprites.spriteCharacterTable.Add(character);
            // Built by hand, so its lookup tables have to be built too.
            sprites.UpdateLookupTables();

            if (deflt != null)
            {
                if (deflt.fallbackSpriteAssets == null) deflt.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                // Added as a fallback, a `<sprite name=...>` tag finds it through the default
                // asset without replacing the game's sprites.
                deflt.fallbackSpriteAssets.Add(sprites);
            }
            else
            {
                // Without a default sprite asset this one becomes the default; the setting has
                // no public setter.
                var field = typeof(TMP_Settings).GetField("m_defaultSpriteAsset", BindingFlags.Instance | BindingFlags.NonPublic);
                // Without the field or the settings instance, the sprite cannot be reached, so the
                // letters are used.
                if (field == null || TMP_Settings.instance == null) return false;
                field.SetValue(TMP_Settings.instance, sprites);
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("DEV badge picture: " + e.Message);
            return false;
        }
    }

    /// The name as this install will show it: the badge, then the name in its own colour, or in
    /// gold when it has none.
    internal static string Named(int actor, string name)
    {
        if (!Is(actor)) return name;
        // NameColors.For says whether the player has a colour of their own; gold is only added
        // when they do not.
        return Tag + " " + (NameColors.For(actor, out _) ? name : "<color=#ffd84a>" + name + "</color>");
    }

    internal static void Tick() { }

    // A changed claim is checked again at most this often per player.
    private const float RecheckSeconds = 10f;
    private static readonly Dictionary<int, (string Note, bool Ok, float At)> Checked = new Dictionary<int, (string, bool, float)>();
    private static string _room;

    /// <summary>
    /// Any other length cannot be a valid signature, so it is refused before any RSA work.
    /// </summary>
    private const int NoteLength = 344; // Convert.ToBase64String(rsa.SignData(x, sha256)).Length for a fixed 2048-bit key

    /// <summary>
    /// The room, actor number and user id are all signed, so a claim copied into another room or
    /// onto another player fails to verify.
    /// </summary>
    private static string Message(string room, int actor, string userId) => "LJP-DEV|" + room + "|" + actor + "|" + userId;

    internal static bool Is(int actor)
    {
        var room = PhotonNetwork.CurrentRoom;
        var p = room?.GetPlayer(actor);
        // Any missing piece means no badge: no room, no player, no property, a non-string value,
        // the wrong length, or no user id.
        if (p == null || !p.CustomProperties.TryGetValue(PropertyKey, out var v) || v is not string note || note.Length != NoteLength || string.IsNullOrEmpty(p.UserId)) return false;
        // Actor numbers start over in each room, so results from the last room are dropped.
        if (room.Name != _room) { _room = room.Name; Checked.Clear(); }
        var now = Time.unscaledTime;
        // The same claim reuses its stored result. A changed claim inside RecheckSeconds shows no
        // badge until it can be checked again, which limits how much verification one player can
        // cause.
        if (Checked.TryGetValue(actor, out var c) && (c.Note == note || now - c.At < RecheckSeconds)) return c.Note == note && c.Ok;
        var ok = false;
        try { using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PublicKey); ok = rsa.VerifyData(Encoding.UTF8.GetBytes(Message(room.Name, actor, p.UserId)), new SHA256CryptoServiceProvider(), Convert.FromBase64String(note)); } }
        catch { /* a malformed claim is simply no badge */ }
        // A failed check is stored too, so a bad claim is not checked again every frame.
        Checked[actor] = (note, ok, now);
        return ok;
    }

    /// The avatar's name as the game holds it.
    internal static string PlainName(PlayerAvatar avatar) => Reflect.Get<string>(PlayerNameField, avatar) ?? "";
}
