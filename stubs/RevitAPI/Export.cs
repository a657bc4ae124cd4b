// Stand-in for the Revit API's custom export: CustomExporter walks the model's elements and
// calls the context in Revit's order.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip,
    }

    public enum DistributionOfNormals
    {
        AtEachPoint,
        OnePerFace,
        OnEachFacet,
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology polymesh);
        void OnRPC(RPCNode node);
    }

    public class RenderNode
    {
        public string NodeName { get; internal set; } = "";
    }

    public class ViewNode : RenderNode
    {
        /// <summary>
        /// The export walk never reads LevelOfDetail, so a value set in OnViewBegin changes nothing
        /// here, unlike Revit, where it sets how finely the exported geometry is tessellated.
        /// </summary>
        public int LevelOfDetail { get; set; } = -1;
    }

    public class FaceNode : RenderNode { }

    public class RPCNode : RenderNode { }

    public class LightNode : RenderNode
    {
        readonly Asset asset;
        readonly Transform transform;

        internal LightNode(Asset asset, Transform transform)
        {
            this.asset = asset;
            this.transform = transform;
        }

        public Asset GetAsset() => asset;
        public Transform GetTransform() => transform;
    }

    public class LinkNode : RenderNode
    {
        readonly Document document;
        readonly Transform transform;

        internal LinkNode(Document document, Transform transform)
        {
            this.document = document;
            this.transform = transform;
            NodeName = document.PathName;
        }

        public Document GetDocument() => document;
        public Transform GetTransform() => transform;
        public override string ToString() => NodeName;
    }

    public class InstanceNode : RenderNode
    {
        internal readonly ModelInstance Instance;

        internal InstanceNode(ModelInstance instance)
        {
            Instance = instance;
            NodeName = instance.Name;
        }

        public ElementId GetSymbolId() => Instance.SymbolId;
        public Transform GetTransform() => Instance.Transform;
    }

    public class MaterialNode : RenderNode
    {
        readonly Asset appearance;
        readonly Asset appearanceOverride;

        internal MaterialNode(ElementId materialId, Asset appearance, Asset appearanceOverride)
        {
            MaterialId = materialId;
            this.appearance = appearance;
            this.appearanceOverride = appearanceOverride;
        }

        public ElementId MaterialId { get; }
        public bool HasOverriddenAppearance => appearanceOverride != null;
        public Asset GetAppearance() => appearance;
        public Asset GetAppearanceOverride() => appearanceOverride;
    }

    public class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class PolymeshTopology
    {
        internal readonly List<XYZ> Points = new List<XYZ>();
        internal readonly List<XYZ> Normals = new List<XYZ>();
        internal readonly List<UV> Uvs = new List<UV>();
        internal readonly List<PolymeshFacet> Facets = new List<PolymeshFacet>();

        public DistributionOfNormals DistributionOfNormals { get; internal set; }
        public int NumberOfFacets => Facets.Count;
        public IList<XYZ> GetPoints() => Points;
        public IList<XYZ> GetNormals() => Normals;
        public IList<UV> GetUVs() => Uvs;
        public PolymeshFacet GetFacet(int index) => Facets[index];
    }

    /// <summary>
    /// One mesh of the model: drawn with a material, possibly with an appearance override.
    /// </summary>
    internal class ModelMesh
    {
        internal ElementId MaterialId = ElementId.InvalidElementId;
        internal Asset AppearanceOverride;
        internal PolymeshTopology Polymesh = new PolymeshTopology();
    }

    internal class ModelInstance
    {
        internal string Name = "";
        internal ElementId SymbolId = ElementId.InvalidElementId;
        internal Transform Transform = Transform.Identity;
        internal ModelGeometry Geometry = new ModelGeometry();
    }

    internal class ModelLight
    {
        internal Asset Asset;
        internal Transform Transform = Transform.Identity;
    }

    internal class ModelGeometry
    {
        internal readonly List<ModelMesh> Meshes = new List<ModelMesh>();
        internal readonly List<ModelInstance> Instances = new List<ModelInstance>();
        internal readonly List<ModelLight> Lights = new List<ModelLight>();
    }

    public class CustomExporter
    {
        readonly Document document;
        readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>
        /// Runs every callback before returning. An error in an element's callbacks ends that
        /// element; unless ShouldStopOnError is set, the export goes on with the next one.
        /// </summary>
        public void Export(View3D view)
        {
            if (!context.Start())
            {
                return;
            }
            var viewNode = new ViewNode { NodeName = view.Name };
            if (context.OnViewBegin(viewNode) == RenderNodeAction.Proceed)
            {
                WalkElements(document);
            }
            context.OnViewEnd(view.Id);
            context.Finish();
        }

        void WalkElements(Document doc)
        {
            foreach (var element in doc.ViewElements)
            {
                if (context.IsCanceled())
                {
                    return;
                }
                var begun = false;
                try
                {
                    var action = context.OnElementBegin(element.Id);
                    begun = true;
                    if (action == RenderNodeAction.Proceed)
                    {
                        WalkGeometry(doc, element.Geometry);
                        if (element is RevitLinkInstance link && link.LinkedDocument != null)
                        {
                            var linkNode = new LinkNode(link.LinkedDocument, link.LinkTransform);
                            if (context.OnLinkBegin(linkNode) == RenderNodeAction.Proceed)
                            {
                                WalkElements(link.LinkedDocument);
                            }
                            context.OnLinkEnd(linkNode);
                        }
                    }
                }
                catch (Exception e) when (!ShouldStopOnError)
                {
                    Console.Error.WriteLine($"Export of element {element.Id} stopped: {e}");
                }
                finally
                {
                    if (begun)
                    {
                        context.OnElementEnd(element.Id);
                    }
                }
            }
        }

        void WalkGeometry(Document doc, ModelGeometry geometry)
        {
            foreach (var mesh in geometry.Meshes)
            {
                var material = doc.GetElement(mesh.MaterialId) as Material;
                // Every mesh sends OnMaterial, even when it repeats the previous mesh's material,
                // unlike Revit, which calls OnMaterial when the current material changes.
                context.OnMaterial(new MaterialNode(mesh.MaterialId, material?.Appearance ?? new Asset(""), mesh.AppearanceOverride));
                // Polymeshes reach OnPolymesh only inside a face, and only when
                // IncludeGeometricObjects is set. In Revit, OnPolymesh is called whether or not
                // IncludeGeometricObjects is set; that setting only turns the face callbacks on.
                if (IncludeGeometricObjects)
                {
                    var faceNode = new FaceNode();
                    if (context.OnFaceBegin(faceNode) == RenderNodeAction.Proceed)
                    {
                        context.OnPolymesh(mesh.Polymesh);
                    }
                    context.OnFaceEnd(faceNode);
                }
            }
            foreach (var instance in geometry.Instances)
            {
                var node = new InstanceNode(instance);
                if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                {
                    WalkGeometry(doc, instance.Geometry);
                }
                context.OnInstanceEnd(node);
            }
            foreach (var light in geometry.Lights)
            {
                context.OnLight(new LightNode(light.Asset, light.Transform));
            }
        }
    }
}
