/*
 * Wraps one achievement of one game for JSON output. The constructor reads its display name and
 * description through either the client or the stable Steam stats interface, chosen by
 * Steam.ClientInterfaces. The Icon getter pulls raw RGBA pixels from the matching utils interface
 * into a cached Bitmap, and Base64Icon reuses Icon to emit a PNG data URI. Callers set Progress,
 * CurValue and MaxValue after construction. Progress also picks the gray or colored icon, so it
 * must be set before Icon is first read.
 */
using System.Drawing;
using System.IO;
using Steam4NET;
using Newtonsoft.Json;

namespace SteamAchievements
{
    internal class Achievement
    {
        /// <summary>
        /// Holds the built icon. It stays null when the lookup yields no image, so the next read
        /// asks Steam again.
        /// </summary>
        private Bitmap _cached;

        [JsonIgnore]
        private Steam _steam;
        [JsonIgnore]
        private GameID_t _id;
        [JsonIgnore]
        private string _name;

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "desc")]
        public string Description { get; set; }

        /// <summary>
        /// The three progress fields are left out of the JSON while they hold null.
        /// </summary>
        [JsonProperty(PropertyName = "progress", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public float? Progress { get; set; }
        [JsonProperty(PropertyName = "cur_value", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public uint? CurValue { get; set; }
        [JsonProperty(PropertyName = "max_value", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public uint? MaxValue { get; set; }

        [JsonProperty(PropertyName = "_id")]
        public string InternalName { get { return _name; } }
        [JsonProperty(PropertyName = "_game_id")]
        public GameID_t Game { get { return _id; } }

        [JsonIgnore]
        public Bitmap Icon
        {
            get
            {
                if (_cached != null) { return _cached; }
                // Without a Steam link or an internal name there is nothing to look up, and null
                // is returned without caching.
                if (_steam == null || _name == null) { return null; }

                int image = 0;
                if (_steam.ClientInterfaces)
                {
                    // Any Progress below 1, such as 0.25, asks for the gray icon, while null or 1
                    // asks for the colored one. The stable call takes no such choice.
                    image = _steam._clientUserStats.GetAchievementIcon(_id, _name, (Progress != null && Progress < 1) ? EGetAchievementIcon.EGetAchievementIcon_Gray : EGetAchievementIcon.EGetAchievementIcon_Normal);
                }
                else
                {
                    image = _steam._steamUserStats.GetAchievementIcon(_name);
                }

                if (image != 0)
                {
                    uint width = 0;
                    uint height = 0;

                    byte[] rgba = null;

                    if (_steam.ClientInterfaces)
                    {
                        _steam._clientUtils.GetImageSize(image, ref width, ref height);
                        // The buffer holds four bytes per pixel, so a 64x64 icon needs 16384
                        // bytes.
                        rgba = new byte[(int)(width * height) * 4];
                        _steam._clientUtils.GetImageRGBA(image, rgba, rgba.Length);
                    }
                    else
                    {
                        _steam._steamUtils.GetImageSize(image, ref width, ref height);
                        rgba = new byte[(int)(width * height) * 4];
                        _steam._steamUtils.GetImageRGBA(image, rgba, rgba.Length);
                    }

                    _cached = new Bitmap((int)width, (int)height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    for (uint pixel = 0; pixel < width * height; pixel++)
                    {
                        // Pixels run row by row; for width 64, pixel 130 is (2, 2).
                        int x = (int)(pixel % width);
                        int y = (int)(pixel / width);

                        // Only the first three bytes of each pixel are used, as red, green and
                        // blue. The fourth byte is skipped.
                        _cached.SetPixel(x, y, Color.FromArgb(rgba[pixel * 4], rgba[pixel * 4 + 1], rgba[pixel * 4 + 2]));
                    }
                }

                return _cached;
            }
        }

        [JsonProperty(PropertyName = "icon")]
        public string Base64Icon
        {
            get
            {
                // Reading Icon here also fills the cache, so the second read below returns the
                // same Bitmap.
                if (_steam == null || _name == null || Icon == null) { return null; }

                MemoryStream stream = new MemoryStream();
                Icon.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                return "data:image/png;base64," + System.Convert.ToBase64String(stream.ToArray());
            }
        }

        internal Achievement(Steam st, GameID_t id, string name)
        {
            _steam = st;
            _id = id;
            _name = name;

            // The fields are stored before this check so Icon can still use them. On failure, Name
            // and Description stay null.
            if (_steam == null || name == null || !id.IsValid()) { return; }
            
            if (_steam.ClientInterfaces)
            {
                Name = _steam._clientUserStats.GetAchievementDisplayAttribute((CGameID)id.m_nAppID, name, "name", true);
                Description = _steam._clientUserStats.GetAchievementDisplayAttribute((CGameID)id.m_nAppID, name, "desc", true);
            }
            else
            {
                Name = _steam._steamUserStats.GetAchievementDisplayAttribute(name, "name");
                Description = _steam._steamUserStats.GetAchievementDisplayAttribute(name, "desc");
            }
        }
    }
}
