/*
 * Turns a Revit render-scene traversal into a JSON scene with materials, node configs, nodes,
 * lights and an optional view, and writes the geometry to buffers in the given storage. Revit
 * calls the IExportContext callbacks in nesting order. Stacks of documents, elements, transforms
 * and node builders track the current host or linked document, the open element and the
 * accumulated transform in meters. OnMaterial sets the current material and any decal materials,
 * which each following OnPolymesh hands to the top node builder. EndNode attaches each finished
 * node to an outer node, to the root list or to a Revit group. Start must be called once, Finish
 * closes the buffers, and GetJsonScene, GetTextures and BufferPaths then read the collected state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace ElteRo
{
    /// <summary>
    /// Implement specialized export process
    /// </summary>
    class ExportContext : IExportContext
    {
        /// <summary>
        /// Keep track of material info items (index + UV transform) associated with material names
        /// </summary>
        private class MaterialInfo
        {
            /// <summary>
            /// Index into jsonMaterials of the JSON material this info refers to.
            /// </summary>
            internal readonly int materialIdx;
            /// <summary>
            /// UV transform applied to the polymesh UVs drawn with this material.
            /// </summary>
            internal readonly UvTransform uvTransform;
            internal readonly IEnumerable<Texture> textures;

            internal MaterialInfo(int materialIdx, UvTransform uvTransform, IEnumerable<Texture> textures)
            {
                this.materialIdx = materialIdx;
                this.uvTransform = uvTransform;
                // A null texture list becomes empty, so GetTextures can flatten every entry
                // without null checks.
                this.textures = textures ?? Enumerable.Empty<Texture>();
            }
        }

        /// <summary>
        /// Looks up the name by the index stored in MaterialInfo.materialIdx.
        /// </summary>
        internal string GetMaterialName(int materialIdx) { return jsonMaterials[materialIdx].name; }

        /// <summary>
        /// Access storage
        /// </summary>
        public readonly Storage storage;

        /// <summary>
        /// Level of detail set on each view node before its geometry is tessellated.
        /// </summary>
        private readonly int levelOfDetail;
        /// <summary>
        /// Perspective camera for the scene; null unless includeView is set and the view is
        /// perspective.
        /// </summary>
        private readonly JsonView sceneView;

        private readonly NameUniquifier nameUniquifier;
        private readonly FileNameUniquifier fileNameUniquifier;

        internal readonly GeometryBuffers buffers;
        private readonly List<JsonNode> rootJsonNodes;
        /// <summary>
        /// Maps (source profile path, profile content) to the path of the written IES file, so an
        /// identical profile is written only once.
        /// </summary>
        internal readonly Dictionary<Tuple<string, string>, string> photometricFiles;
        /// <summary>
        /// JSON materials in creation order; a material's position in this list is the index that
        /// nodes use.
        /// </summary>
        internal readonly List<JsonMaterial> jsonMaterials;
        /// <summary>
        /// Node configs keyed by string, exposed to node builders through NodeConfigs.
        /// </summary>
        internal readonly Dictionary<string, JsonNodeConfig> nodeConfigs;
        /// <summary>
        /// One JsonLight per light type, with one instance per placed light.
        /// </summary>
        internal readonly Dictionary<ElementId, Tuple<JsonLight, List<JsonLightInstance>>> lightTypeIdToJson;
        /// <summary>
        /// Null when the sun was not requested.
        /// </summary>
        internal readonly JsonLight sunLight;
        private readonly GroupReconstructor groupReconstructor;

        /// <summary>
        /// Top is the document in which element ids are resolved: the host, or a linked document
        /// while inside a link.
        /// </summary>
        private readonly Stack<Document> documentStack;
        /// <summary>
        /// Cache keyed by material name only, so later occurrences reuse the first JSON material.
        /// </summary>
        private readonly Dictionary<string, MaterialInfo> materialNameToInfo;
        /// <summary>
        /// Material set by the last OnMaterial call and used by each following OnPolymesh.
        /// </summary>
        private MaterialInfo currentMaterialInfo;
        private IEnumerable<MaterialInfo> currentDecalMaterialInfos;
        /// <summary>
        /// Decal keys already turned into materials; it lasts across all material calls of the
        /// export.
        /// </summary>
        private readonly ISet<string> processedDecalNames;
        private readonly MaterialReader materialReader;

        /// <summary>
        /// Runs in step with nodeBuilderStack: one entry per open element, popped in OnElementEnd.
        /// </summary>
        private readonly Stack<Element> elementStack;
        /// <summary>
        /// Top is the transform from the current local space to the exported space in meters; links
        /// and instances push their composed transforms on top of the unit-scale base.
        /// </summary>
        private readonly Stack<Transform> transformStack;
        private readonly Stack<NodeBuilder> nodeBuilderStack;

        /// <summary>
        /// Meters per Revit internal unit (the foot), so 0.3048.
        /// </summary>
        private readonly double unitScale;

        private int nextNodeId;
        /// <summary>
        /// Hands out ids 0, 1, 2 and so on in call order; groups and the node builders given this
        /// context draw from the same counter.
        /// </summary>
        internal int NextNodeId() { return nextNodeId++; }
        internal GeometryBuffers Buffers { get { return buffers; } }
        internal Dictionary<string, JsonNodeConfig> NodeConfigs { get { return nodeConfigs; } }


        public ExportContext(Document document, View3D view, int levelOfDetail, bool includeSun, bool includeView, Storage storage)
        {
            this.levelOfDetail = levelOfDetail;
            this.storage = storage;
            nameUniquifier = new NameUniquifier();
            fileNameUniquifier = new FileNameUniquifier();
            buffers = new GeometryBuffers(storage);
            photometricFiles = new Dictionary<Tuple<string, string>, string>();
            jsonMaterials = new List<JsonMaterial>();
            nodeConfigs = new Dictionary<string, JsonNodeConfig>();
            rootJsonNodes = new List<JsonNode>();
            groupReconstructor = new GroupReconstructor();
            lightTypeIdToJson = new Dictionary<ElementId, Tuple<JsonLight, List<JsonLightInstance>>>();
            if (includeSun) {
                sunLight = GetJsonSunLight(document, view);
            }
            documentStack = new Stack<Document>();
            documentStack.Push(document);
            materialNameToInfo = new Dictionary<string, MaterialInfo>();
            processedDecalNames = new HashSet<string>();
            materialReader = new MaterialReader(document, storage, fileNameUniquifier);
            elementStack = new Stack<Element>();
            transformStack = new Stack<Transform>();
            unitScale = UnitUtils.ConvertFromInternalUnits(1, UnitTypeId.Meters);
            // The base transform only scales, so every transform composed on it converts internal
            // units to meters.
            transformStack.Push(Transform.Identity.ScaleBasis(unitScale));
            nextNodeId = 0;
            nodeBuilderStack = new Stack<NodeBuilder>();
            if (includeView && view.IsPerspective)
            {
                var viewOrientation = view.GetOrientation();
                // The eye position is in internal units and is scaled to meters; the direction
                // vectors need no scaling.
                var position = unitScale * viewOrientation.EyePosition;
                var rotation = Euler.FromOrientationVectors(viewOrientation.ForwardDirection, viewOrientation.UpDirection);
                sceneView = new JsonView
                {
                    id = 0,
                    name = view.Name,
                    position = new[] {
                        (float) position.X,
                        (float) position.Y,
                        (float) position.Z
                    },
                    rotation = new[] {
                        Util.RadToDeg(rotation.Yaw),
                        Util.RadToDeg(rotation.Pitch),
                        Util.RadToDeg(rotation.Roll)
                    }
                };
            }
        }


        public bool Start()
        {
            Logger.Info("Export started");
            // The stacks and the accumulated state are never reset, so a second run would mix with
            // the first.
            if (started)
            {
                throw new Exception("ExportContext can be used for only for one export");
            }
            started = true;
            return true;
        }
        private bool started = false;


        public void Finish()
        {
            // Group nodes are built only now, after every element has been assigned, and go in
            // front of the other root nodes.
            rootJsonNodes.InsertRange(0, groupReconstructor.CreateRootGroupNodes());
            // Buffers must be closed before BufferPaths and the written data are used.
            buffers.Close();
            Logger.Info("Export finished");
        }


        /// <summary>
        /// Export is never cancelled from this side.
        /// </summary>
        public bool IsCanceled() { return false; }


        private JsonLight GetJsonSunLight(Document document, View3D view)
        {
            float azimuth;
            float altitude;
            var sunAndShadows = view.SunAndShadowSettings;
            // Without sun settings, a fixed azimuth of π/4 and an altitude of −π/4 radians are
            // used.
            if (sunAndShadows == null)
            {
                azimuth = (float)Math.PI / 4;
                altitude = (float)-Math.PI / 4;
            }
            else
            {
                double viewAzimuth, viewAltitude;
                // Study and still-image modes read the angles of the active frame; the other modes
                // use the settings' own azimuth and altitude.
                if (sunAndShadows.SunAndShadowType == SunAndShadowType.OneDayStudy ||
                    sunAndShadows.SunAndShadowType == SunAndShadowType.MultiDayStudy ||
                    sunAndShadows.SunAndShadowType == SunAndShadowType.StillImage)
                {
                    viewAzimuth = sunAndShadows.GetFrameAzimuth(sunAndShadows.ActiveFrame);
                    viewAltitude = sunAndShadows.GetFrameAltitude(sunAndShadows.ActiveFrame);
                }
                else
                {
                    viewAzimuth = sunAndShadows.Azimuth;
                    viewAltitude = sunAndShadows.Altitude;
                }

                // In lighting mode relative to the view, the sun direction is built by tilting the
                // view direction by the altitude around the view's right axis, then turning it by
                // the negative azimuth around the view's up axis.
                if (sunAndShadows.SunAndShadowType == SunAndShadowType.Lighting &&
                    sunAndShadows.RelativeToView)
                {
                    var right = view.RightDirection;
                    var up = view.UpDirection;
                    var dir = view.ViewDirection;

                    var altitudeRotation = Transform.CreateRotation(right, viewAltitude);
                    var azimuthRotation = Transform.CreateRotation(up, -viewAzimuth);

                    var sunDir = altitudeRotation.OfVector(dir);
                    sunDir = azimuthRotation.OfVector(sunDir);

                    var euler = Euler.FromDirectionVector(sunDir);
                    azimuth = euler.Yaw;
                    altitude = euler.Pitch;
                }
                else
                {
                    // Otherwise the azimuth is corrected by the project's angle to true north at
                    // the origin: with a project angle of 0 and a view azimuth of π/2, the
                    // exported azimuth is π − 0 − π/2 = π/2, and the altitude changes sign.
                    double sunAngle = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
                    azimuth = (float)(Math.PI - sunAngle - viewAzimuth);
                    altitude = (float)-viewAltitude;
                }
            }
            return new JsonLight
            {
                name = "Sun",
                type = "sun",
                instances = new[]
                {
                    new JsonLightInstance {
                        // The sun has no position; only its rotation matters.
                        position = new float[3],
                        rotation = new float[] { Util.RadToDeg(azimuth), Util.RadToDeg(altitude), 0 }
                    }
                }
            };
        }


        public RenderNodeAction OnViewBegin(ViewNode node)
        {

            Logger.Debug("# View " + node.NodeName);
            // Sets the tessellation detail for all geometry delivered under this view.
            node.LevelOfDetail = levelOfDetail;
            return RenderNodeAction.Proceed;
        }


        public void OnViewEnd(ElementId elementId)
        {
            Logger.Debug("# /View");
        }


        /// <summary>
        /// Process lights
        /// </summary>
        /// 
        public void OnLight(LightNode node)
        {
            // Needs an open element, because the light's element and its node builder's config
            // name are taken from the stack tops.
            var revitLightInstance = elementStack.Peek();
            var lightName = nodeBuilderStack.Peek().configName;
            var lightTypeId = revitLightInstance.GetTypeId();
            Logger.Debug("# Light " + lightName);
            // Lights are grouped by type: the JSON light and its parameters are built on the first
            // instance of a type, and every instance then only adds a position and a rotation.
            if (!lightTypeIdToJson.TryGetValue(lightTypeId, out var pair))
            {
                // Light type encountered for the first time, initialize JSON for it
                Asset lightSymbol = node.GetAsset();
                string photometricFile = null;
                // A profile is used only when the light asset carries cache data; the written file
                // is keyed by both source path and content.
                if (GetAssetProperty(lightSymbol, "lightProfileCacheData") is AssetPropertyString photometricData)
                {
                    string content = System.Text.Encoding.UTF8.GetString(
                        new System.Text.UnicodeEncoding().GetBytes(photometricData.Value)
                    );
                    string filePath = ((AssetPropertyString)GetAssetProperty(lightSymbol, "lightProfileFileName")).Value;
                    var profileKey = Tuple.Create(filePath, content);
                    if (!photometricFiles.TryGetValue(profileKey, out photometricFile))
                    {
                        // Write photometric file
                        Util.SplitFileName(filePath, out string fileBase, out string fileExtension);
                        // The written profile always gets the .ies extension, whatever the source
                        // file used. The uniquifier names each path once, so the count of profiles
                        // so far keeps a profile of the same file name but other content apart.
                        string unique = fileNameUniquifier.GetUniqueSaneFileName(Path.Combine(photometricFiles.Count.ToString(), fileBase)) + (fileExtension == ".ies" ? fileExtension : ".ies");
                        photometricFile = storage.GetPath(unique);
                        File.WriteAllText(photometricFile, content);
                        photometricFiles[profileKey] = photometricFile;
                    }
                    // The JSON keeps only the file name, relative to the storage folder.
                    photometricFile = Path.GetFileName(photometricFile);
                }
                // The hot spot is read only for lights without a profile, so a light with a
                // profile is never exported as a spot light.
                var hotSpot = photometricFile == null ? (GetAssetProperty(lightSymbol, "hotSpot") as AssetPropertyFloat) : null;
                var lightJson = new JsonLight
                {
                    type = hotSpot == null ? "point" : "spot",
                    name = nameUniquifier.GetUniqueName(lightName),
                    size = hotSpot == null ? (float?)0.01f : null,
                };
                // Color starts from the color temperature when present, else white, and is then
                // multiplied channel by channel by the filter color.
                var color = (GetAssetProperty(lightSymbol, "lightTemperature") is AssetPropertyFloat temperature) ? Util.LightTemperatureToColor(temperature.Value) : new float[] { 1f, 1f, 1f };
                if (GetAssetProperty(lightSymbol, "filterColor") is AssetPropertyDoubleArray3d filter)
                {
                    var filterColor = filter.GetValueAsDoubles();
                    color[0] *= (float)filterColor[0];
                    color[1] *= (float)filterColor[1];
                    color[2] *= (float)filterColor[2];
                }
                lightJson.color = color;
                var intensityUnits = GetAssetProperty(lightSymbol, "intensityUnits") as AssetPropertyEnum;
                var intensityValue = GetAssetProperty(lightSymbol, "intensityValue") as AssetPropertyFloat;
                var lossFactor = GetAssetProperty(lightSymbol, "lightLossFactor") as AssetPropertyFloat;
                // Flux stays null for other unit values; then no strength is set below, except for
                // profile lights.
                float? lightFlux = null;
                if (intensityUnits.Value == 3)
                {
                    // flux = value × efficiency × lossFactor
                    var efficiency = GetAssetProperty(lightSymbol, "electricalEfficiency") as AssetPropertyFloat;
                    lightFlux = intensityValue.Value * efficiency.Value * lossFactor.Value; // lumens
                }
                else if (intensityUnits.Value == 1)
                {
                    // flux = value × lossFactor
                    lightFlux = intensityValue.Value * lossFactor.Value; // lumens
                }
                if (hotSpot != null)
                {
                    // A spot light
                    var fallOff = GetAssetProperty(lightSymbol, "fallOff") as AssetPropertyFloat;
                    // The cone angle is the mean of hot spot and fall-off, converted and rounded
                    // to a whole number.
                    float angle = (float)Math.Round(Util.RadToDeg((hotSpot.Value + fallOff.Value) / 2));
                    lightJson.angle = angle;
                    if (lightFlux.HasValue)
                    {
                        float candelas = lightFlux.Value / 1000 * 4; // Lumens → candelas
                        // Narrower cones get stronger: 1000 lumens give 4 candelas, and a
                        // 90-degree angle multiplies that by (360/90)² = 16, giving a strength of
                        // 64.
                        lightJson.strength = (float)Math.Round(candelas * Math.Pow(360 / angle, 2)); // Adjust for angle size
                    }
                }
                else if (photometricFile != null)
                {
                    // With IES
                    lightJson.photometricProfile = photometricFile;
                    // Profile lights get a fixed strength whatever their flux.
                    lightJson.strength = 0.5f;
                }
                else if (lightFlux.HasValue)
                {
                    // Point lights use the same scale without any angle factor: 1500 lumens give a
                    // strength of 6.
                    lightJson.strength = lightFlux.Value / 1000 * 4;
                }
                pair = Tuple.Create(lightJson, new List<JsonLightInstance>());
                lightTypeIdToJson.Add(lightTypeId, pair);
            }
            // Every light instance has an entry in JSON
            var transform = transformStack.Peek().Multiply(node.GetTransform());
            XYZ position = transform.Origin;
            // Forward is the transformed −Z and up is the transformed −X, both normalized because
            // the transform carries the unit scale.
            var rotation = Euler.FromOrientationVectors(
                transform.OfVector(-XYZ.BasisZ).Normalize(),
                transform.OfVector(-XYZ.BasisX).Normalize() // Revit lamps point towards -X
            );
            pair.Item2.Add(new JsonLightInstance
            {
                position = new[] { (float)position.X, (float)position.Y, (float)position.Z },
                rotation = new[] { Util.RadToDeg(rotation.Yaw), Util.RadToDeg(rotation.Pitch), Util.RadToDeg(rotation.Roll) }
            });
        }


        private static AssetProperty GetAssetProperty(AssetProperties properties, string name)
        {
            // Returns null when the name is absent; callers that use as or is then skip that
            // property.
            return properties.FindByName(name);
        }


        /// <summary>
        /// Process materials. If the material is encountered for the first time, trace it.
        /// If not, use the already created JSON material definition
        /// </summary>
        private MaterialInfo GetMaterialInfo(string materialName, Asset asset)
        {
            // The name is the only key, so a same-named material met later, even in a linked
            // document, reuses the first one's JSON material and UV transform.
            if (!materialNameToInfo.TryGetValue(materialName, out var materialInfo))
            {
                Logger.Debug("First occurence of this material");
                // First occurrence of material while traversing render scene
                Document doc = documentStack.Peek(); // Working in context of a host or linked document
                // Reads from the document on top of the stack, since material ids resolve there.
                var jsonMaterial = materialReader.ReadMaterial(doc, asset, materialName, out var uvTransform, out var textures);
                jsonMaterials.Add(jsonMaterial);
                // The new material was just appended, so its index is Count − 1; a missing UV
                // transform becomes the identity.
                materialInfo = new MaterialInfo(jsonMaterials.Count - 1, uvTransform ?? UvTransform.Identity, textures);
                materialNameToInfo.Add(materialName, materialInfo);
            }
            return materialInfo;
        }

        public void OnMaterial(MaterialNode node)
        {
            try
            {
                var doc = documentStack.Peek(); // Working in context of a host or linked document
                Asset renderAppearance = node.GetAppearance();
                string materialName;
                {
                    var material = doc.GetElement(node.MaterialId) as Material;
                    // Nodes whose id resolves to no Material all share one fallback material name.
                    materialName = material != null ? material.Name : "Default (no Revit material)";
                }
                Logger.Debug("Current material: " + materialName);
                // Overridden appearances can chain decals: each level holds one decal and links
                // the surface material beneath it, which the loop follows until a level has no
                // decal.
                if (node.HasOverriddenAppearance)
                {
                    var newDecals = new List<MaterialInfo>();
                    var appearance = node.GetAppearanceOverride();

                    // Decal related to this material
                    UvTransform getUvTransform(Asset pbrDecal)
                    {
                        // Reads one decal corner as a (u, v) pair from the current appearance
                        // level.
                        double[] GetCorner(string name)
                        {
                            var vecPropDecal = (AssetPropertyDoubleArray2d)GetAssetProperty(appearance, name);
                            return new[] { vecPropDecal.Value[0], vecPropDecal.Value[1] };
                        }
                        double[] topLeft = GetCorner("top_left-1");
                        double[] topRight = GetCorner("top_right-1");
                        double[] bottomRight = GetCorner("bottom_right-1");
                        double[] bottomLeft = GetCorner("bottom_left-1");
                        // The decal is taken as the parallelogram spanned from the bottom-left
                        // corner by the bottom edge (u axis) and the left edge (v axis), and the
                        // returned transform inverts that map so the decal covers 0 to 1. For
                        // corners (0.25,0.25), (0.75,0.25) and (0.25,0.75), the determinant is
                        // 0.25, its inverse is 4, and u maps to 2u − 0.5, so 0.25 goes to 0 and
                        // 0.75 to 1.
                        double u2u1 = bottomRight[0] - bottomLeft[0];
                        double u2v1 = bottomRight[1] - bottomLeft[1];
                        double v2u1 = topLeft[0] - bottomLeft[0];
                        double v2v1 = topLeft[1] - bottomLeft[1];
                        double u1 = bottomLeft[0];
                        double v1 = bottomLeft[1];
                        double det = u2u1 * v2v1 - u2v1 * v2u1;
                        det = 1.0 / det;
                        return new UvTransform(
                            v2v1 * det, -v2u1 * det, (v2u1 * v1 - v2v1 * u1) * det,
                            -u2v1 * det, u2u1 * det, (u2v1 * u1 - u2u1 * v1) * det
                        );
                    };
                    for (; ; )
                    {
                        var pbrDecal = GetAssetProperty(appearance, "decal-1");
                        if (pbrDecal == null)
                        {
                            break;
                        }
                        // Decals are keyed by their element id.
                        int elementId = ((AssetPropertyInteger)GetAssetProperty(appearance, "decalelementId")).Value;
                        var name = "{Decal}" + elementId;
                        // A decal already handled in an earlier material call is not added again,
                        // so only the first material call that meets it gets its decal geometry.
                        if (!processedDecalNames.Contains(name))
                        {
                            processedDecalNames.Add(name);
                            string decalName = "{Decal}" + doc.GetElement(new ElementId(elementId)).Name;
                            var decalAppearance = (Asset)pbrDecal.GetConnectedProperty(0);
                            var decalMaterialInfo = GetMaterialInfo(decalName, decalAppearance);
                            // Shares the decal material's index but uses the corner-based UV
                            // transform; the textures stay with the cached entry, so GetTextures
                            // still finds them.
                            newDecals.Add(new MaterialInfo(decalMaterialInfo.materialIdx, getUvTransform(decalAppearance), null));
                        }
                        // Moves down to the surface material beneath this decal for the next round
                        // of the loop.
                        appearance = (Asset)GetAssetProperty(appearance, "surface_material").GetConnectedProperty(0);
                    }
                    currentDecalMaterialInfos = newDecals;
                }
                else
                {
                    // Without an override, OnPolymesh extracts no decal geometry.
                    currentDecalMaterialInfos = Enumerable.Empty<MaterialInfo>();
                }
                currentMaterialInfo = GetMaterialInfo(materialName, renderAppearance);
            }
            catch (Exception exc)
            {
                // Logged here so the failing material is recorded, then rethrown to the caller.
                Logger.Exception("Exception in OnMaterial", exc);
                throw;
            }
        }


        /// <summary>
        /// Either begin a new JSON node, or accumulate geometry in an existing one
        /// </summary>
        private void BeginNode(string configName, bool disableCollisions)
        {
            // One builder per element; geometry delivered while it is on top goes into it.
            nodeBuilderStack.Push(new NodeBuilder(this, configName, disableCollisions));
        }


        /// <summary>
        /// Either end a JSON node (if the stack has been popped up to the top) or end collecting geometry
        /// in an outer node (in which case the stack has yet to be popped)
        /// </summary>
        /// <param name="parentGroupId">If parentGroupId is default, the node is
        ///     a) a child of another node (element in a group, usually) if nodeBuilderStack is not empty, else
        ///     b) a leaf node (if geometry is being exported as glTF mesh) or a root node.
        /// If not default, it is a node that might need to be added to a Revit group that prevailed at its creation time</param>
        private void EndNode(ElementId parentGroupId)
        {
            var nodeBuilder = nodeBuilderStack.Pop();
            JsonNode jsonNode = nodeBuilder.Finish();
            if (jsonNode == null) // node builder determines if a node must be created
            {
                return;
            }
            if (nodeBuilderStack.Count > 0) // If there is an outer node...
            {
                // A nested element's node becomes a child of the enclosing element's node.
                nodeBuilderStack.Peek().AddChildJsonNode(jsonNode);
            }
            else
            {
                // Top-level elements outside any Revit group become root nodes; grouped ones are
                // held until Finish builds the group nodes.
                if (parentGroupId == ElementId.InvalidElementId)
                {
                    rootJsonNodes.Add(jsonNode);
                }
                else
                {
                    groupReconstructor.AddJsonNodeToGroup(parentGroupId, jsonNode); // Add to Revit group later
                }
            }
        }

        public BuiltInCategory CategoryToBuiltin(Category category)
        {
            // Relies on built-in category ids being equal to the enum values.
            return (BuiltInCategory)category.Id.IntegerValue;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Ids are resolved in the current host or linked document; an id that resolves to
            // nothing stops the export.
            var element = documentStack.Peek().GetElement(elementId);
            if (element == null)
            {
                Logger.Error($"No element for ID: {elementId}");
                throw new Exception($"No element for ID: {elementId}");
            }
            var type = documentStack.Peek().GetElement(element.GetTypeId()) as ElementType;
            // The config name prefers the family name of the element's type, else the .NET class
            // name of the element.
            var elementTypeName = type == null ? element.GetType().Name : type.FamilyName;
            string GetElementName()
            {
                if (element is RevitLinkInstance)
                {
                    // For link instances only the text before the first colon is kept: "Site.rvt :
                    // 2 : loc" gives "Site.rvt " with its trailing space.
                    int colonIndex = element.Name.IndexOf(":");
                    if (colonIndex == -1)
                    {
                        return element.Name;
                    }
                    else
                    {
                        return element.Name.Substring(0, colonIndex);
                    }
                }
                else
                {
                    return element.Name;
                }
            }
            var elementName = GetElementName();
            string configName = elementTypeName + " : " + elementName;
            Logger.Debug("# Element " + configName);

            // The element and its builder are pushed before the Level and Group checks, so skipped
            // elements hold stack entries like any other element.
            elementStack.Push(element);
            // Doors, meaning family instances in the built-in doors category, get collisions
            // disabled in their node.
            bool disableCollisions = element is FamilyInstance fi && CategoryToBuiltin(fi.Category) == BuiltInCategory.OST_Doors;
            BeginNode(configName, disableCollisions);

            if (element is Level level)
            {
                Logger.Info("Element of type \"Level\" encountered, skipping.");
                // Block rendering and skip the element
                return RenderNodeAction.Skip;
            }
            if (element is Group group)
            {
                // A group only registers its id, name, parent group and a fresh node id with
                // GroupReconstructor; its own geometry is skipped.
                groupReconstructor.RegisterGroup(group.Id, configName, group.GroupId, NextNodeId());
                // Block rendering and skip the element
                return RenderNodeAction.Skip;
            }
            // Proceed with rendering
            return RenderNodeAction.Proceed;
        }


        public void OnElementEnd(ElementId elementId)
        {
            var element = elementStack.Pop();
            Logger.Debug("# /Element " + element.Name);
            // Passing the element's group id lets EndNode route a top-level node into its Revit
            // group.
            EndNode(element.GroupId);
        }


        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            Logger.Debug("# Link " + node);
            var linkedDocument = node.GetDocument();
            // Element ids inside a link belong to the linked document, and its geometry sits under
            // the link's transform; OnLinkEnd pops both.
            documentStack.Push(linkedDocument);
            var transform = transformStack.Peek().Multiply(node.GetTransform());
            transformStack.Push(transform);
            return RenderNodeAction.Proceed;
        }


        public void OnLinkEnd(LinkNode node)
        {
            Logger.Debug("# /Link " + node);
            documentStack.Pop();
            transformStack.Pop();
        }


        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            var typeId = node.GetSymbolId();
            // An invalid symbol id returns Skip without pushing, and OnInstanceEnd checks the same
            // id, so it pops only what was pushed.
            if (typeId == ElementId.InvalidElementId)
            {
                // Invalid SymbolId; skip InstanceNode subtree
                Logger.Warn("Invalid SymbolId; Skipping InstanceNode \"" + node.NodeName + "\"");
                return RenderNodeAction.Skip;
            }
            var typeName = documentStack.Peek().GetElement(typeId).Name;
            Logger.Debug("# Instance " + typeName);

            // Instance transforms compose onto the current top, so nested instances accumulate
            // their transforms.
            var transform = transformStack.Peek().Multiply(node.GetTransform());
            transformStack.Push(transform);
            // Proceed with rendering
            return RenderNodeAction.Proceed;
        }


        public void OnInstanceEnd(InstanceNode node)
        {
            var typeId = node.GetSymbolId();
            if (typeId == ElementId.InvalidElementId)
            {
                // Matches the early return in OnInstanceBegin, which pushed no transform.
                return;
            }
            var typeName = documentStack.Peek().GetElement(typeId).Name;
            Logger.Debug("# /Instance " + typeName);
            transformStack.Pop();
        }


        /// <summary>
        /// Process faces
        /// </summary>
        /// 
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Proceed with rendering
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node) { }


        /// <summary>
        /// Append mesh to node
        /// </summary>
        public void OnPolymesh(PolymeshTopology polymesh)
        {

            Logger.Debug("Mesh");
            // Geometry uses the current accumulated transform and the top element's builder;
            // OnMaterial must already have set the current material.
            var transform = transformStack.Peek();
            var nodeBuilder = nodeBuilderStack.Peek();
            nodeBuilder.ProcessPolymesh(transform, currentMaterialInfo.uvTransform, currentMaterialInfo.materialIdx, polymesh);
            foreach (var materialInfo in currentDecalMaterialInfos)
            {
                // Each decal extracts its part of the same mesh with its own material index and UV
                // transform.
                nodeBuilder.ExtractDecal(transform, materialInfo.uvTransform, materialInfo.materialIdx, polymesh);
            }
        }

        /// <summary>
        /// RPC content is only logged, not exported.
        /// </summary>
        public void OnRPC(RPCNode node) { Logger.Debug("RPC " + node.NodeName); }


        public Texture[] GetTextures()
        {
            // Gathers the textures of all cached materials, decal materials included, and removes
            // duplicates with Distinct.
            return materialNameToInfo.Values
                .SelectMany((materialInfo) => materialInfo.textures)
                .Distinct()
                .ToArray();

        }


        /// <summary>
        /// Paths of the buffer files; complete only after Finish closes them.
        /// </summary>
        public string[] BufferPaths { get { return buffers.Paths; } }


        public JsonScene GetJsonScene()
        {
            var lights = new List<JsonLight>();
            // The sun, when present, comes first in the light list.
            if (sunLight != null)
            {
                lights.Add(sunLight);
            }
            foreach (var pair in lightTypeIdToJson.Values)
            {
                var light = pair.Item1;
                // Instance arrays are filled here from the collected lists, so they hold every
                // instance added before this call.
                light.instances = pair.Item2.ToArray();
                lights.Add(light);
            }
            var json = new JsonScene
            {
                materials = jsonMaterials.ToArray(),
                nodeConfigs = nodeConfigs.Values.ToArray(),
                nodes = rootJsonNodes.ToArray(),
                lights = lights.ToArray(),
            };
            if (sceneView != null)
            {
                // A view is written only when a perspective view was captured.
                json.views = new[] { sceneView };
            }
            return json;
        }

    }
}
