/*
 * Converts a Revit appearance asset into a JSON material with base colour, bump, metallic,
 * roughness and opacity, and collects the texture files that material refers to. The constructor
 * builds an ordered list of texture search folders once. ReadMaterial resolves the asset's schema
 * name and runs one branch per schema, filling shared local channel variables through local helper
 * functions. It then turns each channel into either a constant value or a texture reference.
 * Channels are a small abstraction: constant values, lazily loaded image files, and per-pixel maps
 * that write a new image to temporary storage only when a texture is actually requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

using static ElteRo.Util;

namespace ElteRo
{
    /// <summary>
    /// Search folders are fixed at construction from the document's Revit version. The application
    /// asset lookup is built on the first ReadMaterial call that needs it and kept for the life of
    /// this reader.
    /// </summary>
    class MaterialReader
    {
        /// <summary>
        /// Passed to every ChannelMap so that generated textures get a temporary file path to be
        /// written to.
        /// </summary>
        private readonly Storage storage;
        /// <summary>
        /// Shared by every texture this reader creates, both found files and generated maps, so
        /// that output file names stay distinct across materials.
        /// </summary>
        private readonly FileNameUniquifier textureUniquifier;

        /// <summary>
        /// Null until first needed, then maps every application appearance asset's name to the
        /// asset.
        /// </summary>
        private Dictionary<string, Asset> applicationAssets;
        /// <summary>
        /// Entries include the leading dot and are lowercase, because IsAllowedTextureExtension
        /// lowercases before comparing.
        /// </summary>
        private static readonly string[] allowedTextureExtensions = new[]
            {".bmp", ".jpg", ".jpeg", ".png", ".tif", ".tiff"};

        /// <summary>
        /// A UIDefinition whose second path segment is in this set gets that segment plus "Schema"
        /// as its schema name.
        /// </summary>
        private readonly HashSet<string> knownUIDefinitions = new HashSet<string>
        {
            "Ceramic", "Concrete", "Decal", "DecalAppearance", "Generic", "Glazing", "Hardwood",
            "MasonryCMU", "Metal", "MetallicPaint", "Mirror", "PlasticVinyl", "PrismGlazing", "PrismLayered",
            "PrismMetal", "PrismOpaque", "PrismTransparent", "PrismWood", "SolidGlass", "Stone", "TilingAppearance",
            "TilingPattern", "WallPaint", "Water",
        };

        /// <summary>
        /// Order matters because GetUvTransformedChannel takes the first folder in which the file
        /// exists: the shared texture folders come first, then any paths from Revit.ini.
        /// </summary>
        private readonly IList<string> searchFolders = new List<string>();

        internal MaterialReader(Document document, Storage storage, FileNameUniquifier textureUniquifier)
        {
            this.storage = storage;
            this.textureUniquifier = textureUniquifier;

            // The empty entry adds the shared Textures folder itself, followed by its numbered
            // Mats subfolders in descending order.
            foreach (var relativeDir in new string[]
            {
                "",
                "\\3\\Mats",
                "\\2\\Mats",
                "\\1\\Mats",
            })
            {
                searchFolders.Add(
                    "C:\\Program Files (x86)\\Common Files\\Autodesk Shared\\Materials\\Textures" + relativeDir);
            }

            // Per-version Revit.ini under the user's roaming application data. The version number
            // comes from the running Revit application.
            var iniPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", $"Autodesk Revit {document.Application.VersionNumber}", "Revit.ini");

            // Relative paths from the ini are resolved against the current app domain's base
            // directory. Path.Combine returns a rooted ini path unchanged.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Without the ini file, only the fixed shared folders are searched.
            if (File.Exists(iniPath))
            {
                // Opens the file read-only and lets other readers keep it open at the same time.
                using (var sr = new StreamReader(new FileStream(
                    iniPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Trimming lets indented keys match. StartsWith also accepts any longer
                        // key that begins with this text.
                        if (line.Trim().StartsWith("AdditionalRenderAppearancePaths"))
                        {
                            // Only the text between the first and second '=' is used, so a value
                            // containing '=' is cut at that point.
                            var parts = line.Split(new[] { '=' });
                            if (parts.Length > 1)
                            {
                                // The value is pipe-separated; for example "a|b" adds two folders.
                                // An empty value still yields one empty part, which adds the base
                                // directory itself.
                                foreach (string path in parts[1].Split(new[] { '|' }))
                                {
                                    searchFolders.Add(System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, path)));
                                }
                                // Stops at the first matching line that contains '='. Later
                                // occurrences of the key are ignored.
                                break;
                            }
                        }
                    }
                }
            }

            Logger.Info("Setting searchFolders to " + string.Join("; ", searchFolders));
        }

        /// <summary>
        /// Lets a per-pixel function be written in sRGB space while channels carry linear values.
        /// Each pixel is converted to sRGB, mapped, and converted back, so a brightness factor of
        /// 0.5 halves the sRGB value rather than the linear one.
        /// </summary>
        private Func<float[], float[]> SRgbMapper(Func<float[], float[]> mapFunction)
        {
            return pixel =>
            {
                float[] pixelSRgb = ConvertLinearToSRgb(pixel);
                return ConvertSRgbToLinear(mapFunction(pixelSRgb));
            };
        }

        /// <summary>
        /// The map is only evaluated when the result is read. A texture file is produced only if
        /// GetTexture is called on it.
        /// </summary>
        private ChannelMap MakeChannelMap(IChannel input, string fileNameSuffix, Func<float[], float[]> mapFunction)
        {
            return new ChannelMap(storage, textureUniquifier, input, fileNameSuffix, mapFunction);
        }

        /// <summary>
        /// A weight of x=0 returns a and x=1 returns b; for example, Lerp(0.2, 0.6, 0.25) =
        /// 0.75·0.2 + 0.25·0.6 = 0.3.
        /// </summary>
        private static float Lerp(float a, float b, float x)
        {
            return (1.0f - x) * a + x * b;
        }

        /// <summary>
        /// Positional access, used when every property of an asset is scanned in order.
        /// </summary>
        private static AssetProperty GetAssetProperty(AssetProperties properties, int index)
        {
            return properties.Get(index);
        }
        
        /// <summary>
        /// FindByName gives null when no property has that name, so callers test the result with
        /// `is` patterns.
        /// </summary>
        private static AssetProperty GetAssetProperty(AssetProperties properties, String name)
        {
            return properties.FindByName(name);
        }

        /// <summary>
        /// Converts a distance property to Revit internal units (feet for lengths), using its
        /// display unit type. Returns null when the property is missing or is not a distance, which
        /// lets the caller's ?? chain fall back to the next property.
        /// </summary>
        private static double? DistancePropertyToInternalUnits(Asset asset, string propertyName)
        {
            if (GetAssetProperty(asset, propertyName) is AssetPropertyDistance distance)
            {
                return UnitUtils.ConvertToInternalUnits(distance.Value, distance.DisplayUnitType);
            }

            return null;
        }

        /// <summary>
        /// The comparison ignores case; for example, "Wood.JPG" becomes ".jpg" and is accepted.
        /// </summary>
        private static bool IsAllowedTextureExtension(string texturePath)
        {
            return allowedTextureExtensions.Contains(GetFileExtension(texturePath).ToLower());
        }

        /// <summary>
        /// Pairs a texture channel with the UV transform read from the same bitmap asset, so both
        /// can be returned from one lookup.
        /// </summary>
        private class UvTransformedChannel
        {
            internal IChannel channel;
            internal UvTransform uvTransform;

            internal UvTransformedChannel(IChannel channel, UvTransform uvTransform)
            {
                this.channel = channel;
                this.uvTransform = uvTransform;
            }
        }

        /// <summary>
        /// Searches the property's connected assets for a unified bitmap and returns the first one
        /// that resolves to an existing file with an allowed extension. Brightness and invert
        /// adjustments are wrapped around that file, and the UV transform is read from the same
        /// asset. Each failure is logged and the search moves on to the next connected asset.
        /// </summary>
        private UvTransformedChannel GetUvTransformedChannel(AssetProperty property)
        {
            // A property with several connected bitmaps yields only the first usable one.
            foreach (AssetProperty assetProperty in property.GetAllConnectedProperties())
            {
                if (assetProperty is Asset asset
                    && GetAssetProperty(asset, "unifiedbitmap_Bitmap") is AssetPropertyString bitmap)
                {
                    Logger.Debug($"Found bitmap {property.Name}: {bitmap.Value}");

                    // bitmap.Value is pipe-separated for some reason; the actual file name
                    // is only in the part before the first pipe character.
                    string texturePath = bitmap.Value;
                    // An empty bitmap path cannot be found in any folder, so it is skipped without
                    // a warning.
                    if (texturePath.Length == 0)
                    {
                        continue;
                    }

                    // For example, "Textures/oak.png|extra" becomes "Textures/oak.png".
                    int pipePos = texturePath.IndexOf('|');
                    if (pipePos != -1)
                    {
                        texturePath = texturePath.Substring(0, pipePos);
                    }

                    if (!IsAllowedTextureExtension(texturePath))
                    {
                        Logger.UserWarn($"Unrecognized texture extension: {texturePath}");
                        continue;
                    }

                    IChannel result = null;
                    // Path.Combine returns a rooted texturePath unchanged, so an absolute bitmap
                    // path is checked as-is on the first folder.
                    foreach (string searchFolder in searchFolders)
                    {
                        string searchPath = System.IO.Path.Combine(searchFolder, texturePath);
                        if (File.Exists(searchPath))
                        {
                            // The uniquifier gives the texture a distinct output name, even when
                            // files in different folders share a name.
                            result = new TextureChannel(
                                new Texture(searchPath, textureUniquifier.GetUniqueSaneFileName(searchPath)));
                            Logger.Debug($"GetUvTransformedChannel {result.GetTexture()}");
                            break;
                        }
                    }

                    if (result == null)
                    {
                        Logger.UserWarn($"Texture not found: {texturePath}");
                        continue;
                    }

                    // An amount within 1e-5 of 1 adds no map. For example, 0.5 adds a map whose
                    // name suffix is "brightness_0.50".
                    if (GetAssetProperty(asset, "unifiedbitmap_RGBAmount")
                        is AssetPropertyDouble rgbAmountProperty)
                    {
                        var bright = (float)rgbAmountProperty.Value;
                        if (Math.Abs(bright - 1.0) > 1e-5)
                        {
                            result = MakeChannelMap(result, $"brightness_{bright:0.00}",
                                SRgbMapper(pixel => pixel
                                    .Select(v => bright * v)
                                    .ToArray()));
                        }
                    }

                    // Applied after brightness, so the inversion acts on the brightened pixels.
                    // Each adjustment wraps the previous channel.
                    if (GetAssetProperty(asset, "unifiedbitmap_Invert") is AssetPropertyBoolean invProperty)
                    {
                        if (invProperty.Value)
                        {
                            result = MakeChannelMap(result, "invert",
                                SRgbMapper(pixel => pixel
                                    .Select(v => 1.0f - v)
                                    .ToArray()));
                        }
                    }

                    // Each component first tries the real-world distance property, converted to
                    // internal units, then the unitless bitmap property, then a default: size 1
                    // and offset 0. The angle is stored in degrees and converted to radians, so 90
                    // becomes π/2.
                    var uvTransform = new UvTransform(
                        realWorldSizeU: GetDistancePropertyValue("texture_RealWorldScaleX")
                                ?? GetDoublePropertyValue("unifiedbitmap_UScale")
                                ?? 1,
                        realWorldSizeV: GetDistancePropertyValue("texture_RealWorldScaleY")
                                ?? GetDoublePropertyValue("unifiedbitmap_VScale")
                                ?? 1,
                        realWorldOffsetU: GetDistancePropertyValue("texture_RealWorldOffsetX")
                                 ?? GetDoublePropertyValue("unifiedbitmap_UOffset")
                                 ?? 0,
                        realWorldOffsetV: GetDistancePropertyValue("texture_RealWorldOffsetY")
                                 ?? GetDoublePropertyValue("unifiedbitmap_VOffset")
                                 ?? 0,
                        angleW: (GetDoublePropertyValue("texture_WAngle")
                                    ?? GetDoublePropertyValue("unifiedbitmap_WAngle")
                                    ?? 0) / 180.0 * Math.PI);

                    // Returns on the first connected asset that succeeds; the remaining connected
                    // assets are not examined.
                    return new UvTransformedChannel(result, uvTransform);

                    // These local functions are declared after the return but can still be called
                    // above it. They read the `asset` pattern variable of the current iteration.
                    double? GetDoublePropertyValue(string propName)
                    {
                        return (GetAssetProperty(asset, propName) as AssetPropertyDouble)?.Value;
                    }

                    double? GetDistancePropertyValue(string propName)
                    {
                        return DistancePropertyToInternalUnits(asset, propName);
                    }
                }
            }

            // Null when no connected asset produced a usable bitmap, which callers treat as "no
            // texture".
            return null;
        }

        /// <summary>
        /// Fallback for unrecognised schemas. It scans every property of the asset in index order
        /// and uses the first one that has a usable bitmap as the base colour. The transform stays
        /// Identity when nothing is found.
        /// </summary>
        private IChannel ExtractBaseColorChannel(Asset renderingAsset, out UvTransform outUvTransform)
        {
            outUvTransform = UvTransform.Identity;

            for (int i = 0; i < renderingAsset.Size; i++)
            {
                AssetProperty property = GetAssetProperty(renderingAsset, i);

                UvTransformedChannel uvTransformedChannel = GetUvTransformedChannel(property);
                if (uvTransformedChannel != null)
                {
                    outUvTransform = uvTransformedChannel.uvTransform;
                    return uvTransformedChannel.channel;
                }

            }

            return null;
        }

        /// <summary>
        /// Builds a JsonMaterial from the rendering asset. outTextures lists every texture that the
        /// result references. outUvTransform is the transform of the first texture found through
        /// GetChannel, or of the fallback scan, and is null when a recognised schema found no
        /// texture.
        /// </summary>
        internal JsonMaterial ReadMaterial(Document document, Asset renderingAsset,
            String materialName, out UvTransform outUvTransform, out IEnumerable<Texture> outTextures)
        {
            // Assigned by GetChannel the first time any texture is found, and by
            // ExtractBaseColorChannel in the fallback branch.
            UvTransform uvTransform = null;

            // Computes the normal-incidence reflectance ((n−1)/(n+1))². For example, n=1.46 gives
            // (0.46/2.46)² ≈ 0.035, and n=1.5 gives 0.04; the result is stored as opacity.
            float IorToOpacity(float io)
            {
                return (float)Math.Pow(((io - 1.0) / (io + 1.0)), 2.0);
            }

            JsonMaterial result = new JsonMaterial
            {
                name = materialName
            };

            if (renderingAsset.Size == 0)
            {
                // Application-level render assets in Revit (the ones you see in the material editor)
                // don't appear to have a list of properties attached; we need to search for it by name.
                if (applicationAssets == null)
                {
                    // Dictionary.Add throws if two application assets share a name.
                    applicationAssets = new Dictionary<string, Asset>();
                    foreach (Asset applicationAsset in Assets())
                    {
                        applicationAssets.Add(applicationAsset.Name, applicationAsset);
                    }
                }

                // If no asset has this name, the empty asset stays in use, and every property
                // lookup below returns its default.
                if (applicationAssets.TryGetValue(renderingAsset.Name, out var matchingAsset))
                {
                    // The local helpers capture this variable, not its value, so all later
                    // property reads use the replacement asset.
                    renderingAsset = matchingAsset;
                }
            }

            // Channels left null by the schema branches are replaced with defaults at the end:
            // white base colour, metallic 0 and roughness 1.
            IChannel baseColorChannel = null;
            IChannel bumpChannel = null;
            float bumpStrength = 0.0f;
            IChannel metallicChannel = null;
            IChannel roughnessChannel = null;
            // Opacity is a plain float, not a channel, so it never becomes a texture.
            float opacity = 1.0f;

            // The schema name is resolved in three steps: the BaseSchema string, then a known
            // UIDefinition segment, then the asset's own name.
            string schemaName = GetStringPropertyValue("BaseSchema");
            if (schemaName == null)
            {
                string uiDefinition = GetStringPropertyValue("UIDefinition");
                if (uiDefinition != null)
                {
                    // Backslashes are normalised before splitting. For example,
                    // "Mats\Generic\x.xml" gives ["Mats","Generic","x.xml"], which maps to
                    // "GenericSchema".
                    string[] uiElems = uiDefinition.Replace('\\', '/').Split('/');
                    if (uiElems.Length >= 2 && knownUIDefinitions.Contains(uiElems[1]))
                    {
                        schemaName = uiElems[1] + "Schema";
                    }
                }
            }

            if (schemaName == null)
            {
                // The asset name is used as it stands. This is why the Generic and Hardwood
                // branches also accept the bare names.
                schemaName = renderingAsset?.Name;
            }

            // Each branch sets only some of the channels; anything it leaves null gets the
            // defaults applied after the chain.
            if (schemaName == "CeramicSchema")
            {
                baseColorChannel = GetRgbaChannel("ceramic_color");

                // The pattern map is used only when ceramic_pattern is 1. The bump strength is
                // read in every case.
                bumpChannel = GetIntProperty("ceramic_pattern") == 1
                    ? GetChannel("ceramic_pattern_map")
                    : null;
                bumpStrength = GetFloatProperty("ceramic_pattern_amount") / 2.0f;

                int type = GetIntProperty("ceramic_type");
                int application = GetIntProperty("ceramic_application");
                // Roughness comes from a fixed table indexed by type and application. For example,
                // type 0 with application 0 gives 0.01, and type 1 with application 1 gives 0.9.
                // Any application other than 0 or 1 gives 0.99.
                float roughness = type == 0
                    ? (application == 0 ? 0.01f : (application == 1 ? 0.8f : 0.99f))
                    : (application == 0 ? 0.2f : (application == 1 ? 0.9f : 0.99f));
                roughnessChannel = new FloatChannel(roughness);
            }
            else if (schemaName == "ConcreteSchema")
            {
                // Set to 0.9 before the finish switch, so only finishes 2 and 3 change it.
                roughnessChannel = new FloatChannel(0.9f);
                baseColorChannel = GetRgbaChannel("concrete_color");

                int type = GetIntProperty("concrete_finish");
                switch (type)
                {
                    case 0:
                        bumpChannel = GetNamedChannel("broom_straight");
                        break;
                    case 1:
                        bumpChannel = GetNamedChannel("broom_curved");
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(0.8f);
                        break;
                    case 3:
                        roughnessChannel = new FloatChannel(0.5f);
                        break;
                    case 4:
                        bumpChannel = GetChannel("concrete_bump_map");
                        break;
                }

                bumpStrength = GetFloatProperty("concrete_bump_amount");

                // When the colour is missing or is a single constant value, the bump texture is
                // used as the base colour so the surface still shows a pattern.
                if ((baseColorChannel == null || (baseColorChannel.Width == 1 && baseColorChannel.Height == 1))
                    && bumpChannel != null)
                {
                    baseColorChannel = bumpChannel;
                }

                GetIntProperty("concrete_brightmode");
            }
            else if (schemaName == "DecalAppearanceSchema")
            {
                baseColorChannel = GetRgbaChannel("decApp_diffuse");
                roughnessChannel = new FloatChannel(GetFloatProperty("decApp_glossiness"));
            }
            else if (schemaName == "Generic" || schemaName == "GenericSchema")
            {
                const string diffusePropertyName = "generic_diffuse";
                // When the diffuse colour property is missing, a fixed grey is used instead,
                // converted to linear.
                var diffuseColor = GetRgbaProperty(diffusePropertyName) ?? ConvertSRgbIntToLinear(80, 80, 80);
                IChannel diffuseMap = GetChannel(diffusePropertyName);
                float fade = GetFloatProperty("generic_diffuse_image_fade");
                // A fade near 0, or no map, gives a constant colour; a fade near 1 gives the map
                // unchanged; anything in between blends the two.
                if (diffuseMap == null || Math.Abs(fade) < 1e-5)
                {
                    baseColorChannel = new ColorChannel(diffuseColor);
                }
                else if (Math.Abs(fade - 1) < 1e-5)
                {
                    baseColorChannel = diffuseMap;
                }
                else
                {
                    // The blend is done in sRGB. For example, at fade 0.25, a colour value of 0.2
                    // and a pixel value of 0.6 give 0.3. The suffix includes the fade and the
                    // colour, so different blends get different file names.
                    float[] colorSRgb = ConvertLinearToSRgb(diffuseColor);
                    baseColorChannel = MakeChannelMap(diffuseMap,
                        $"fade_{fade:0.00}_{diffuseColor[0]:0.00}_{diffuseColor[1]:0.00}_{diffuseColor[2]:0.00}",
                        SRgbMapper(pixel => pixel
                            .Select((v, idx) => Lerp(colorSRgb[idx], v, fade))
                            .ToArray()));
                }
                // Metallic is either 0 or 1, taken only from the is-metal flag.
                float glossiness = GetFloatProperty("generic_glossiness");
                bool isMetal = GetBoolProperty("generic_is_metal");
                metallicChannel = new FloatChannel(isMetal ? 1.0f : 0.0f);

                float reflectance0 = GetFloatProperty("generic_reflectivity_at_0deg");
                float reflectance90 = GetFloatProperty("generic_reflectivity_at_90deg");
                // Glossiness is scaled by reflectance at 0°. For example, reflectance 0.5 and
                // glossiness 0.8 give roughness 1 − 0.4 = 0.6.
                roughnessChannel = new FloatChannel(1.0f - reflectance0 * glossiness);

                float transparency = GetFloatProperty("generic_transparency");
                // Transparency 0.3 gives opacity 0.7. A missing property reads as 0, which gives
                // fully opaque.
                opacity = 1.0f - transparency;

                // This and the following GetChannel calls can set the material's UV transform, if
                // no texture has set it yet, even when the returned channel is not kept.
                var transparencyMap = GetChannel("generic_transparency");

                float transparencyFade = GetFloatProperty("generic_transparency_image_fade");
                float tForR = GetFloatProperty("generic_refraction_translucency_weight");
                float ior = GetFloatProperty("generic_refraction_index");

                var transparencyClipping = GetChannel("generic_cutout_opacity");
                GetRgbaProperty("generic_self_illum_filter_map");
                GetChannel("generic_self_illum_filter_map");
                float luminance = GetFloatProperty("generic_self_illum_luminance");
                float colorTemperature = GetFloatProperty("generic_self_illum_color_temperature");

                bumpChannel = GetChannel("generic_bump_map");
                // The bump amount is divided by 10 here; other schemas divide by 2 or not at all
                // before the common 0.06 scale.
                bumpStrength = GetFloatProperty("generic_bump_amount") / 10.0f;

                if (GetBoolProperty("common_Tint_toggle"))
                {
                    var tintColor = GetRgbaProperty("common_tint_color");
                }
            }
            else if (schemaName == "GlazingSchema")
            {
                // The colour comes from a preset chosen by glazing_transmittance_color, or from
                // the custom colour or map when that value is 6.
                baseColorChannel = GetColorWithChannelProperty(
                    "glazing_transmittance_color", "glazing_transmittance_map");
                opacity = GetFloatProperty("glazing_reflectance");

                int numLevels = GetIntProperty("glazing_no_levels");
                if (baseColorChannel != null)
                {
                    // Brightens each linear value towards 1 by 1 − e^((1−n)/2), without going
                    // through sRGB. One level leaves x unchanged. Three levels give a factor of
                    // ≈0.632, so x=0.5 becomes 0.816. A constant input stays 1×1 and is read
                    // through GetAt, so no file is written.
                    baseColorChannel = MakeChannelMap(baseColorChannel, $"glazing_{numLevels}",
                        pixel => pixel
                            .Select(x => x + (1.0f - x) * (1.0f - (float)Math.Exp((1.0f - numLevels) / 2.0)))
                            .ToArray());
                }

                roughnessChannel = new FloatChannel(0.0f);
            }
            else if (schemaName == "Hardwood" || schemaName == "HardwoodSchema")
            {
                // Hardwood takes a base colour only from a texture. Without one, the default white
                // is used.
                var colorChannel = GetChannel("hardwood_color");
                if (colorChannel != null)
                {
                    baseColorChannel = colorChannel;
                }

                int tintEnabled = GetIntProperty("hardwood_tint_enabled");
                if (tintEnabled == 1)
                {
                    var tintColor = GetRgbaProperty("hardwood_tint_color");
                }

                // Finishes 0 to 3 map to roughness 0.4 to 1.0; any other value leaves roughness at
                // its default.
                int finish = GetIntProperty("hardwood_finish");
                switch (finish)
                {
                    case 0:
                        roughnessChannel = new FloatChannel(0.4f);
                        break;
                    case 1:
                        roughnessChannel = new FloatChannel(0.6f);
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(0.8f);
                        break;
                    case 3:
                        roughnessChannel = new FloatChannel(1.0f);
                        break;
                };

                int application = GetIntProperty("hardwood_application");
                int imperfections = GetIntProperty("hardwood_imperfections");
                // Only imperfections value 2 supplies a bump map, with its amount divided by 10.
                if (imperfections == 2)
                {
                    bumpChannel = GetChannel("hardwood_imperfections_shader");
                    bumpStrength = GetFloatProperty("hardwood_imperfections_amount") / 10.0f;
                }
            }
            else if (schemaName == "MasonryCMUSchema")
            {
                int type = GetIntProperty("masonrycmu_type");
                baseColorChannel = GetRgbaChannel("masonrycmu_color");

                int application = GetIntProperty("masonrycmu_application");
                // Applications 0, 1 and 2 give roughness 0.6, 0.99 and 1.0.
                switch (application)
                {
                    case 0:
                        roughnessChannel = new FloatChannel(0.6f);
                        break;
                    case 1:
                        roughnessChannel = new FloatChannel(0.99f);
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(1.0f);
                        break;
                }

                int pattern = GetIntProperty("masonrycmu_pattern");
                // Only pattern 1 reads the pattern map and height. The height is halved.
                if (pattern == 1)
                {
                    bumpChannel = GetChannel("masonrycmu_pattern_map");
                    bumpStrength = GetFloatProperty("masonrycmu_pattern_height") / 2.0f;
                }
            }
            else if (schemaName == "MetalSchema")
            {
                // Full metallic is the default; types 0, 1 and 7 lower it to 0.8.
                metallicChannel = new FloatChannel(1.0f);

                int type = GetIntProperty("metal_type");
                switch (type)
                {
                    case 0:
                    {
                        metallicChannel = new FloatChannel(0.8f);
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(244, 244, 244));
                        ApplyMetalFinish();
                        break;
                    }
                    case 1:
                    {
                        metallicChannel = new FloatChannel(0.8f);
                        float[] color = GetRgbaProperty("metal_color");
                        baseColorChannel = new ColorChannel(color);
                        roughnessChannel = new FloatChannel(0.99f);
                        break;
                    }
                    case 2:
                    {
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(244, 244, 244));
                        ApplyMetalFinish();
                        break;
                    }
                    case 3:
                    {
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(187, 80, 46));
                        // Patina runs before finish: it may replace the metallic channel with a
                        // map, and the finish then sets roughness.
                        ApplyMetalPatina();
                        ApplyMetalFinish();
                        break;
                    }
                    case 4:
                    {
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(202, 154, 58));
                        ApplyMetalFinish();
                        break;
                    }
                    case 5:
                    {
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(105, 77, 58));
                        ApplyMetalPatina();
                        ApplyMetalFinish();
                        break;
                    }
                    case 6:
                    {
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(189, 187, 185));
                        ApplyMetalFinish();
                        break;
                    }
                    case 7:
                    {
                        metallicChannel = new FloatChannel(0.8f);
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(164, 172, 176));
                        roughnessChannel = new FloatChannel(0.99f);
                        break;
                    }
                }

                // Patterns 2 and 3 use named files from the shared materials library, and pattern
                // 4 uses the asset's own map.
                int pattern = GetIntProperty("metal_pattern");
                switch (pattern)
                {
                    case 1:
                        // No pattern
                        break;
                    case 2:
                        bumpChannel = GetNamedChannel("bump_diamond_map");
                        break;
                    case 3:
                        bumpChannel = GetNamedChannel("bump_checker_map");
                        break;
                    case 4:
                        bumpChannel = GetChannel("metal_pattern_shader");
                        break;
                }

                // The height is read regardless of pattern. It has no effect when no bump channel
                // was set.
                bumpStrength = GetFloatProperty("metal_pattern_height") / 2.0f;
                GetFloatProperty("metal_pattern_scale");

                int perforations = GetIntProperty("metal_perforations");
                switch (perforations)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        ApplyMetalPerforations();
                        break;
                    case 7:
                        GetChannel("metal_perforations_shader");
                        break;
                }
            }
            else if (schemaName == "MetallicPaintSchema")
            {
                // Metallic paint is always fully metallic; its colour comes from the base colour
                // texture or value.
                metallicChannel = new FloatChannel(1.0f);

                baseColorChannel = GetRgbaChannel("metallicpaint_base_color");

                GetFloatProperty("metallicpaint_base_highlightspread");

                int flecks = GetIntProperty("metallicpaint_flecks");
                if (flecks == 1)
                {
                    var flecksColor = GetRgbaProperty("metallicpaint_flecks_color");
                    GetFloatProperty("metallicpaint_flecks_size");
                }

                int pearl = GetIntProperty("metallicpaint_pearl");
                switch (pearl)
                {
                    case 1: break;
                    case 2:
                    {
                        float[] pearlColor = GetRgbaProperty("metallicpaint_pearl_color");
                        GetFloatProperty("metallicpaint_pearl_ior");
                        break;
                    }
                }

                GetFloatProperty("metallicpaint_pearl_amount");

                // Topcoats 0 to 2 map to fixed roughness values. Topcoat 3 derives it from
                // glossiness, so 0.7 gives 0.3.
                int topcoat = GetIntProperty("metallicpaint_topcoat");
                switch (topcoat)
                {
                    case 0:
                    {
                        roughnessChannel = new FloatChannel(0.5f);
                        break;
                    }
                    case 1:
                    {
                        roughnessChannel = new FloatChannel(0.1f);
                        break;
                    }
                    case 2:
                    {
                        roughnessChannel = new FloatChannel(0.9f);
                        break;
                    }
                    case 3:
                    {
                        var topcoatGlossy = GetFloatProperty("metallicpaint_topcoat_glossy");
                        roughnessChannel = new FloatChannel(1.0f - topcoatGlossy);
                        GetFloatProperty("metallicpaint_topcoat_falloff");
                        break;
                    }
                }

                int finish = GetIntProperty("metallicpaint_finish");
                switch (finish)
                {
                    case 1:
                        GetFloatProperty("metallicpaint_finish_peelamount");
                        break;
                }
            }
            else if (schemaName == "MirrorSchema")
            {
                // A mirror is a perfectly smooth full metal with no base colour, so it renders
                // white.
                roughnessChannel = new FloatChannel(0.0f);
                metallicChannel = new FloatChannel(1.0f);
            }
            else if (schemaName == "PlasticVinylSchema")
            {
                int type = GetIntProperty("plasticvinyl_type");
                switch (type)
                {
                    case 0:
                        break;
                    case 1:
                        // Type 1 uses a fixed index of 1.46, which gives opacity ≈ 0.035.
                        opacity = IorToOpacity(1.46f);
                        break;
                    case 2:
                        break;
                }

                baseColorChannel = GetRgbaChannel("plasticvinyl_color");

                int application = GetIntProperty("plasticvinyl_application");
                // Applications 0, 1 and 2 give roughness 0.4, 0.6 and 0.99.
                switch (application)
                {
                    case 0:
                        roughnessChannel = new FloatChannel(0.4f);
                        break;
                    case 1:
                        roughnessChannel = new FloatChannel(0.6f);
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(0.99f);
                        break;
                }

                int bump = GetIntProperty("plasticvinyl_bump");
                if (bump == 1)
                {
                    // GetChannel still fixes the material's UV transform if this is the first
                    // texture found.
                    GetChannel("plasticvinyl_bump_map");
                    GetFloatProperty("plasticvinyl_bump_amount");
                }

                int pattern = GetIntProperty("plasticvinyl_pattern");
                if (pattern == 1)
                {
                    // Only the pattern map becomes the bump channel, with its amount halved.
                    bumpChannel = GetChannel("plasticvinyl_pattern_map");
                    bumpStrength = GetFloatProperty("plasticvinyl_pattern_amount") / 2.0f;
                }
            }
            else if (schemaName == "PrismGlazingSchema")
            {
                baseColorChannel = GetRgbaChannel("glazing_transmission_color");
                // Fixed opacity, independent of any asset property.
                opacity = 0.126f;
                roughnessChannel = new FloatChannel(0.0f);
            }
            else if (schemaName == "PrismMetalSchema")
            {
                metallicChannel = new FloatChannel(1.0f);
                baseColorChannel = GetRgbaChannel("metal_f0");
                // A roughness texture is preferred; otherwise the scalar property is read, and a
                // missing value gives 0.
                roughnessChannel = GetChannel("surface_roughness");
                if (roughnessChannel == null)
                {
                    roughnessChannel = new FloatChannel(GetFloatProperty("surface_roughness"));
                }
            }
            else if (schemaName == "PrismOpaqueSchema")
            {
                baseColorChannel = GetRgbaChannel("opaque_albedo");

                // These reads are discarded, but a texture found by GetChannel here can still set
                // the UV transform.
                GetFloatProperty("opaque_f0");
                GetChannel("opaque_f0");

                roughnessChannel = GetChannel("surface_roughness");
                if (roughnessChannel == null)
                {
                    roughnessChannel = new FloatChannel(GetFloatProperty("surface_roughness"));
                }

                if (GetBoolProperty("opaque_translucency"))
                {
                    GetFloatProperty("opaque_mfp");
                    GetFloatProperty("opaque_mfp_modifier");
                    GetChannel("opaque_mfp_modifier");
                }

                int opaqueEmission = GetIntProperty("opaque_emission");
                if (opaqueEmission == 1)
                {
                    GetFloatProperty("opaque_luminance");
                    GetFloatProperty("opaque_luminance_modifier");
                    GetChannel("opaque_luminance_modifier");
                }

                GetChannel("surface_normal");
                GetChannel("surface_cutout");
                GetFloatProperty("surface_anisotropy");
                GetFloatProperty("surface_rotation");
                GetChannel("surface_albedo");
                GetIntProperty("surface_ndf_type");
            }
            else if (schemaName == "PrismTransparentSchema")
            {
                baseColorChannel = GetRgbaChannel("transparent_color");
                roughnessChannel = GetChannel("surface_roughness");
                if (roughnessChannel == null)
                {
                    roughnessChannel = new FloatChannel(GetFloatProperty("surface_roughness"));
                }

                // Opacity comes from the index of refraction; for example, 1.5 gives 0.04. A
                // missing index reads as 0, which gives ((−1)/1)² = 1.
                opacity = IorToOpacity(GetFloatProperty("transparent_ior"));
            }
            else if (schemaName == "SolidGlassSchema")
            {
                // Uses the same preset table as glazing, driven by solidglass_transmittance.
                baseColorChannel = GetColorWithChannelProperty(
                    "solidglass_transmittance", "solidglass_transmittance_custom_color");

                // The reflectance is used as opacity as it is, as in the Glazing branch.
                opacity = GetFloatProperty("solidglass_reflectance");
                GetFloatProperty("solidglass_refr_ior");
                // The glossiness value is used directly as roughness, without being inverted.
                roughnessChannel =
                    new FloatChannel(GetFloatProperty("solidglass_glossiness"));

                int enable = GetIntProperty("solidglass_bump_enable");
                // Only value 3 loads a bump map. The amount below is applied unscaled before the
                // final 0.06 factor.
                switch (enable)
                {
                    case 3:
                        bumpChannel = GetChannel("solidglass_bump_map");
                        break;
                    case 1:
                    case 2:
                        break;
                }

                bumpStrength = GetFloatProperty("solidglass_bump_amount");
            }
            else if (schemaName == "StoneSchema")
            {
                baseColorChannel = GetRgbaChannel("stone_color");

                int application = GetIntProperty("stone_application");
                // Applications 0 to 3 map to roughness 0.4, 0.6, 0.99 and 1.0.
                switch (application)
                {
                    case 0:
                        roughnessChannel = new FloatChannel(0.4f);
                        break;
                    case 1:
                        roughnessChannel = new FloatChannel(0.6f);
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(0.99f);
                        break;
                    case 3:
                        roughnessChannel = new FloatChannel(1.0f);
                        break;
                }

                int bump = GetIntProperty("stone_bump");
                switch (bump)
                {
                    case 1: // None
                    case 2: // Standard
                    case 3: // Gradient
                        break;
                    case 4:
                        GetChannel("stone_bump_map");
                        break;
                }
                GetIntProperty("stone_bump_amount");

                int pattern = GetIntProperty("stone_pattern");
                // Only pattern 1 supplies a bump channel, with its amount halved.
                if (pattern == 1)
                {
                    bumpChannel = GetChannel("stone_pattern_map");
                    bumpStrength = GetFloatProperty("stone_pattern_amount") / 2.0f;
                }
            }
            else if (schemaName == "WallPaintSchema")
            {
                var color = GetRgbaProperty("wallpaint_color");
                baseColorChannel = new ColorChannel(color);

                int finish = GetIntProperty("wallpaint_finish");
                // Finishes 0 to 5 step roughness down from 1.0 to 0.6.
                switch (finish)
                {
                    case 0:
                        roughnessChannel = new FloatChannel(1.0f);
                        break;
                    case 1:
                        roughnessChannel = new FloatChannel(0.99f);
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(0.9f);
                        break;
                    case 3:
                        roughnessChannel = new FloatChannel(0.8f);
                        break;
                    case 4:
                        roughnessChannel = new FloatChannel(0.7f);
                        break;
                    case 5:
                        roughnessChannel = new FloatChannel(0.6f);
                        break;
                }

                int application = GetIntProperty("wallpaint_application");
                switch (application)
                {
                    case 0: // Standard
                    case 1: // Thin
                    case 2: // Thick
                        break;
                }
            }
            else if (schemaName == "WaterSchema")
            {
                // Each water type sets a fixed opacity. Types 1 to 4 take their colour from the
                // tint selection, and type 0 uses its own colour.
                int type = GetIntProperty("water_type");
                switch (type)
                {
                    case 0:
                    {
                        // Pool Water
                        opacity = 0.92f;
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(105, 242, 215));
                        ApplyWaterBump();
                        break;
                    }
                    case 1:
                    {
                        // Pier and Dock Timbers
                        opacity = 1.0f;
                        ApplyWaterTint();
                        break;
                    }
                    case 2:
                    {
                        // Lakes/Rivers
                        opacity = 0.89f;
                        ApplyWaterTint();
                        ApplyWaterBump();
                        break;
                    }
                    case 3:
                    {
                        // Ocean
                        opacity = 0.98f;
                        ApplyWaterTint();
                        ApplyWaterBump();
                        break;
                    }
                    case 4:
                    {
                        // Still Water
                        opacity = 1.0f;
                        ApplyWaterTint();
                        ApplyWaterBump();
                        break;
                    }
                }
            }
            else if (renderingAsset != null)
            {
                // Unrecognised schemas use the first bitmap found on any property as the base
                // colour. uvTransform becomes that bitmap's transform, or Identity.
                IChannel colorChannel = ExtractBaseColorChannel(renderingAsset, out uvTransform);
                if (colorChannel != null)
                {
                    baseColorChannel = colorChannel;
                }
            }

            // The caller receives this same list. CreateJsonTexture adds each texture that the
            // result references.
            List<Texture> materialTextures = new List<Texture>();
            outTextures = materialTextures;

            if (baseColorChannel != null)
            {
                // The tint is applied after the schema branch, so it affects every schema's base
                // colour, textured or constant.
                if (GetBoolProperty("common_Tint_toggle"))
                {
                    // The tint as linear values, limited to three channels. A missing tint
                    // property makes this read fail, so a toggle without a colour is not handled.
                    float[] tintColorLinear = GetRgbaProperty("common_Tint_color")
                        .Take(3)
                        .ToArray();
                    // A zero tint makes the base colour plain black and drops any texture.
                    if (tintColorLinear.All(v => Math.Abs(v) < 1e-5))
                    {
                        baseColorChannel = new ColorChannel(new float[] { 0, 0, 0 });
                    }
                    else if (tintColorLinear.Any(v => Math.Abs(v - 1) > 1e-5))
                    {
                        float[] tintColorSRgb = ConvertLinearToSRgb(tintColorLinear);
                        baseColorChannel = MakeChannelMap(baseColorChannel,
                            "tint_" + string.Join("_", tintColorLinear.Select(v => $"{v:0.00}")),
                            SRgbMapper(pixel => pixel
                                .Select((v, idx) => v * tintColorSRgb[idx])
                                .ToArray())
                        );
                    }
                }

                // A 1×1 channel is written as a constant colour. This includes a texture whose
                // file failed to load, which reads as red (1, 0, 0).
                if (baseColorChannel.Width == 1 && baseColorChannel.Height == 1)
                {
                    result.baseColor = baseColorChannel.GetAt(0, 0);
                }
                else
                {
                    result.baseColorTexture = CreateJsonTexture(baseColorChannel.GetTexture(), materialTextures);
                }
            }
            else
            {
                // With no base colour channel, the material is white.
                result.baseColor = new float[] { 1.0f, 1.0f, 1.0f };
            }

            if (bumpChannel != null)
            {
                // Every bump assignment above comes from a texture lookup, so GetTexture is
                // available here.
                result.bumpTexture = CreateJsonTexture(bumpChannel.GetTexture(), materialTextures);
            }

            // For example, a generic bump amount of 0.5 is divided by 10 to give 0.05, and then
            // the bump scale is 0.003.
            result.bumpScale = 0.06f * bumpStrength;

            if (metallicChannel != null)
            {
                if (metallicChannel.Width == 1 && metallicChannel.Height == 1)
                {
                    // Only the first component is used, which is the single value of a
                    // FloatChannel.
                    result.metallic = metallicChannel.GetAt(0, 0)[0];
                }
                else
                {
                    result.metallicTexture = CreateJsonTexture(metallicChannel.GetTexture(), materialTextures);
                }
            }
            else
            {
                result.metallic = 0.0f;
            }

            if (roughnessChannel != null)
            {
                // Any channel larger than 1×1 becomes a roughness texture; a single value becomes
                // a constant.
                if (roughnessChannel.Width > 1 || roughnessChannel.Height > 1)
                {
                    result.roughnessTexture = CreateJsonTexture(roughnessChannel.GetTexture(), materialTextures);
                }
                else
                {
                    result.roughness = roughnessChannel.GetAt(0, 0)[0];
                }
            }
            else
            {
                result.roughness = 1.0f;
            }

            result.opacity = opacity;

            // Null when a recognised schema found no texture through GetChannel.
            outUvTransform = uvTransform;
            return result;

            IEnumerable<Asset> Assets()
            {
                // Every appearance asset known to the running application, not only those used in
                // this document.
                return document.Application.GetAssets(AssetType.Appearance);
            }

            AssetProperty GetProperty(string name)
            {
                // Reads through the captured renderingAsset, which may already have been replaced
                // by the matching application asset.
                return GetAssetProperty(renderingAsset, name);
            }

            // Returns the texture connected to the named property, or null. The first texture
            // found anywhere fixes the material's UV transform, so the order of GetChannel calls
            // decides which transform is used.
            IChannel GetChannel(string name)
            {
                AssetProperty property = GetProperty(name);
                if (property != null)
                {
                    UvTransformedChannel uvTransformedChannel = GetUvTransformedChannel(property);
                    if (uvTransformedChannel != null)
                    {
                        // This is a little bit hacky to set it on first texture instead of merging/choosing.
                        if (uvTransform == null)
                        {
                            uvTransform = uvTransformedChannel.uvTransform;
                        }

                        return uvTransformedChannel.channel;
                    }
                }
                return null;
            }

            // Loads a file from the shared materials folder for this Revit version. The path
            // combines the version, the asset's library name with "fbx" replaced by "fbm", and the
            // value of the named string property. This lookup does not touch the UV transform.
            IChannel GetNamedChannel(string name)
            {
                String subFolder = document.Application.VersionNumber;
                var texturePath = System.IO.Path.Combine(
                        "C:\\Program Files (x86)\\Common Files\\Autodesk Shared\\Materials",
                        $"{subFolder}",
                        renderingAsset.LibraryName.Replace("fbx","fbm"),
                        GetStringPropertyValue(name));
                // A missing file is logged and gives null, and the caller then keeps its previous
                // channel value.
                if (!File.Exists(texturePath))
                {
                    Logger.UserWarn($"Texture not found: {texturePath}");
                    return null;
                }

                var channel = new TextureChannel(
                    new Texture(texturePath, textureUniquifier.GetUniqueSaneFileName(texturePath)));
                Logger.Debug($"GetUvTransformedChannel {channel.GetTexture()}");

                return channel;
            }

            // Returns the colour as linear values, or null when the property is not a
            // four-component colour.
            float[] GetRgbaProperty(string name)
            {
                float[] colorSRgb = GetRgbaPropertySRgb(name);
                if (colorSRgb == null)
                {
                    return null;
                }
                else
                {
                    return ConvertSRgbToLinear(colorSRgb);
                }
            }

            float[] GetRgbaPropertySRgb(string name)
            {
                if (GetProperty(name) is AssetPropertyDoubleArray4d colorProperty)
                {
                    IList<double> colors = colorProperty.GetValueAsDoubles();
                    // Only the first three components are kept; the fourth is dropped.
                    return new[] { (float)colors[0], (float)colors[1], (float)colors[2] };
                }

                return null;
            }

            // A missing property, or one of another type, returns the default. This is why many
            // switches above fall into their case 0 when a property is absent.
            bool GetBoolProperty(string name, bool defaultValue = false)
            {
                if (!(GetProperty(name) is AssetPropertyBoolean boolProperty))
                {
                    return defaultValue;
                }

                return boolProperty.Value;
            }

            float GetFloatProperty(string name, float defaultValue = 0.0f)
            {
                if (!(GetProperty(name) is AssetPropertyDouble floatProperty))
                {
                    return defaultValue;
                }

                return (float)floatProperty.Value;
            }

            int GetIntProperty(string name, int defaultValue = 0)
            {
                if (!(GetProperty(name) is AssetPropertyInteger intProperty))
                {
                    return defaultValue;
                }

                return intProperty.Value;
            }

            string GetStringPropertyValue(string name)
            {
                if (!(GetProperty(name) is AssetPropertyString stringProperty))
                {
                    return null;
                }

                return stringProperty.Value;
            }

            // A texture on the property is preferred over its plain colour value. Null means
            // neither was present.
            IChannel GetRgbaChannel(string colorPropertyName)
            {
                IChannel colorChannel = GetChannel(colorPropertyName);
                if (colorChannel == null)
                {
                    float[] color = GetRgbaProperty(colorPropertyName);
                    return color == null ? null : new ColorChannel(color);
                }

                return colorChannel;
            }

            // A missing switch property reads as 0 and selects the first preset; any value outside
            // 0 to 6 throws.
            IChannel GetColorWithChannelProperty(string switchPropertyName, string colorPropertyName)
            {
                switch (GetIntProperty(switchPropertyName))
                {
                    case 0:
                        // Iron
                        return GetColor(218, 227, 224);
                    case 1:
                        // Low iron
                        return GetColor(172, 203, 187);
                    case 2:
                        // Brick
                        return GetColor(115, 114, 120);
                    case 3:
                        // Celeste
                        return GetColor(93, 131, 166);
                    case 4:
                        // Low-E
                        return GetColor(166, 200, 196);
                    case 5:
                        // Bronze
                        return GetColor(148, 131, 119);
                    case 6:
                        // Custom
                        return GetRgbaChannel(colorPropertyName);
                }

                // Thrown for switch values with no matching case, which aborts the whole material
                // read.
                throw new Exception("Unrecognized glass type");
            }

            // Replaces the metallic channel with a named map when that file exists; otherwise the
            // metallic value stays as set by the metal type.
            void ApplyMetalPatina()
            {
                float patina = GetFloatProperty("metal_patina");
                var patinaMap = GetNamedChannel("break_def_map");
                if (patinaMap != null)
                {
                    metallicChannel = patinaMap;
                }
            }

            // Finish 3 uses a named map. If that file is missing, roughness becomes null and ends
            // up at the default of 1.
            void ApplyMetalFinish()
            {
                int finish = GetIntProperty("metal_finish");
                switch (finish)
                {
                    case 0:
                        roughnessChannel = new FloatChannel(0.0f);
                        break;
                    case 1:
                        roughnessChannel = new FloatChannel(0.2f);
                        break;
                    case 2:
                        roughnessChannel = new FloatChannel(0.8f);
                        break;
                    case 3:
                        roughnessChannel = GetNamedChannel("brush_def_map");
                        break;
                }
            }

            void ApplyMetalPerforations()
            {
                float perfCenter = GetFloatProperty("metal_perforations_center");
                float perfSize = GetFloatProperty("metal_perforations_size");
            }

            // Tints 0 to 6 are fixed colours and 7 reads the custom colour. Any other value leaves
            // the base colour unchanged.
            void ApplyWaterTint()
            {
                int tintEnable = GetIntProperty("water_tint_enable");
                switch (tintEnable)
                {
                    case 0: // Standard
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(106, 243, 215));
                        break;
                    case 1: // Reservoir
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(172, 174, 142));
                        break;
                    case 2: // Lagoon
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(12, 37, 61));
                        break;
                    case 3: // Ocean
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(12, 37, 61));
                        break;
                    case 4: // Estuary
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(117, 110, 48));
                        break;
                    case 5: // Swamp
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(36, 41, 17));
                        break;
                    case 6: // Mud
                        baseColorChannel = new ColorChannel(ConvertSRgbIntToLinear(36, 41, 17));
                        break;
                    case 7: // Custom
                        baseColorChannel = new ColorChannel(GetRgbaProperty("water_tint_color"));
                        break;
                }
            }

            void ApplyWaterBump()
            {
                float scale = GetFloatProperty("water_bump_amount") / 5.0f;
            }
        }

        /// <summary>
        /// Converts 8-bit sRGB values to a constant linear colour channel.
        /// </summary>
        private static IChannel GetColor(int r, int g, int b)
        {
            return new ColorChannel(ConvertSRgbIntToLinear(r, g, b));
        }

        /// <summary>
        /// Records the texture in the material's list and builds the JSON reference from its raw
        /// file name. The id and the name are both that name without its extension.
        /// </summary>
        private JsonTexture CreateJsonTexture(Texture texture, List<Texture> outTextures)
        {
            outTextures.Add(texture);
            SplitFileName(texture.RawFileName, out string rawName, out string ext);
            if (ext.Length > 0)
            {
                // The extension includes its leading dot, and this removes it; for example,
                // "oak.png" gives name "oak" and extension "png".
                ext = ext.Remove(0, 1);
            }

            return new JsonTexture
            {
                id = rawName,
                name = rawName,
                rawExt = ext
            };
        }

        /// <summary>
        /// A single scalar value, reported as a 1×1 channel. Callers must check the size before
        /// asking for a texture.
        /// </summary>
        private class FloatChannel : IChannel
        {
            private readonly float[] value;

            public FloatChannel(float value)
            {
                this.value = new [] { value };
            }

            public int Width => 1;
            public int Height => 1;

            public float[] GetAt(int x, int y)
            {
                return value;
            }

            public Texture GetTexture()
            {
                // Constants have no file behind them; calling this is only valid on channels
                // larger than 1×1 or on texture-backed ones.
                throw new Exception("FloatChannel doesn't provide a texture.");
            }
        }

        /// <summary>
        /// A constant colour that keeps the array it was given and returns that same array from
        /// every GetAt call.
        /// </summary>
        private class ColorChannel : IChannel
        {
            private readonly float[] value;

            public ColorChannel(float[] value)
            {
                this.value = value;
            }

            public int Width => 1;
            public int Height => 1;

            public float[] GetAt(int x, int y)
            {
                return value;
            }

            public Texture GetTexture()
            {
                throw new Exception("ColorChannel doesn't provide a texture.");
            }
        }

        /// <summary>
        /// A channel backed by an image file. The file is opened only when its size or pixels are
        /// first needed, while GetTexture returns the file reference without loading it.
        /// </summary>
        private class TextureChannel : IChannel
        {
            private bool loadFailed;
            private readonly Texture texture;
            private Bitmap bitmap;

            private void EnsureBitmapLoaded()
            {
                // Loads at most once. After a failure it never retries.
                if (bitmap == null && !loadFailed)
                {
                    try
                    {
                        bitmap = new Bitmap(texture.Path);
                    }
                    catch (Exception)
                    {
                        // Any load error is remembered, so the channel then behaves as a 1×1
                        // image.
                        loadFailed = true;
                    }
                }
            }

            public int Width
            {
                get
                {
                    EnsureBitmapLoaded();
                    // A failed load reports 1×1, so ReadMaterial treats it as a constant value
                    // instead of writing a texture.
                    return loadFailed ? 1 : bitmap.Width;
                }
            }

            public int Height
            {
                get
                {
                    EnsureBitmapLoaded();
                    return loadFailed ? 1 : bitmap.Height;
                }
            }

            public float[] GetAt(int x, int y)
            {
                EnsureBitmapLoaded();
                if (!loadFailed)
                {
                    // The bitmap stores 8-bit sRGB values, which are converted to linear to match
                    // the other channels.
                    System.Drawing.Color color = bitmap.GetPixel(x, y);
                    return ConvertSRgbIntToLinear(color.R, color.G, color.B);
                }
                else
                {
                    // A failed load returns linear red for every pixel.
                    return new[] { 1.0f, 0.0f, 0.0f };
                }
            }

            public Texture GetTexture()
            {
                return texture;
            }

            public TextureChannel(Texture texture)
            {
                this.texture = texture;
            }
        }

        /// <summary>
        /// A channel whose pixels are a function of another channel's pixels. Maps can be stacked,
        /// such as brightness, invert, tint and fade, and each layer applies its function on top of
        /// the one below. The image file is written at most once, on the first GetTexture call.
        /// </summary>
        private class ChannelMap : IChannel
        {
            private readonly Storage storage;
            private readonly FileNameUniquifier textureUniquifier;
            private readonly IChannel input;
            private readonly string fileNameSuffix;
            private readonly Func<float[], float[]> mapFunction;
            private Texture outputTexture;

            /// <summary>
            /// The size passes through from the input, so a map over a constant stays 1×1 and can
            /// be read with GetAt.
            /// </summary>
            public int Width => input.Width;
            public int Height => input.Height;

            public float[] GetAt(int x, int y)
            {
                // The function runs on every GetAt call; only the texture result is cached.
                return mapFunction(input.GetAt(x, y));
            }

            public Texture GetTexture()
            {
                if (outputTexture == null)
                {
                    // The input texture is fetched first for its name, so a map over a
                    // constant-value input throws here.
                    Texture inputTexture = input.GetTexture();
                    // The output has 24 bits per pixel with no alpha. Every pixel is mapped, then
                    // converted from linear to sRGB bytes.
                    Bitmap bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                    for (int x = 0; x < Width; ++x)
                    {
                        for (int y = 0; y < Height; ++y)
                        {
                            int[] pixel = ConvertLinearToSRgbInt(GetAt(x, y));
                            bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(pixel[0], pixel[1], pixel[2]));
                        }
                    }

                    // The file goes to a temporary path provided by storage, and the bitmap is
                    // disposed right after saving.
                    string tempPath = storage.GetTempTexturePath();
                    bitmap.Save(tempPath);
                    bitmap.Dispose();

                    SplitFileName(inputTexture.RawFileName, out string rawName, out string ext);
                    // The output name is the input's name plus "_" and the suffix, keeping the
                    // input's extension. The uniquifier keeps that name distinct from any earlier
                    // one.
                    outputTexture = new Texture(tempPath, textureUniquifier.GetUniqueSaneFileName(
                        rawName + "_" + fileNameSuffix + ext));
                    Logger.Debug($"GetTexture {outputTexture}");
                }

                return outputTexture;
            }

            public ChannelMap(Storage storage, FileNameUniquifier textureUniquifier,
                IChannel input, string fileNameSuffix, Func<float[], float[]> mapFunction)
            {
                this.storage = storage;
                this.textureUniquifier = textureUniquifier;
                this.input = input;
                this.fileNameSuffix = fileNameSuffix;
                this.mapFunction = mapFunction;
            }
        }

        /// <summary>
        /// The common shape of all channels: the size in pixels, linear pixel values by position,
        /// and the backing texture. The size decides whether ReadMaterial writes a constant value
        /// or a texture.
        /// </summary>
        private interface IChannel
        {
            int Width { get; }
            int Height { get; }
            float[] GetAt(int x, int y);
            Texture GetTexture();
        }
    }
}
