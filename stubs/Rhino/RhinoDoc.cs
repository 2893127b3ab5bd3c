// Stand-in for RhinoCommon's document (Rhino cannot run here): one document whose objects,
// layers and materials are held in memory, with the tables that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        internal RhinoDoc()
        {
            Objects = new ObjectTable();
            Layers = new LayerTable();
            Materials = new MaterialTable();
            Views = new ViewTable();
            Layers.Add("Default", Color.Black);
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        /// <summary>Set by every change; the host's view lists the document again on its next tick.</summary>
        internal static volatile bool Changed = true;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public ViewTable Views { get; }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType { None = 0, Point = 1, AnyObject = ~0 }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, int layerIndex)
        {
            Id = Guid.NewGuid();
            Geometry = geometry;
            LayerIndex = layerIndex;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public int LayerIndex { get; }
        /// <summary>
        /// Every object reports Point whatever its geometry, so GetObjectList finds it with any
        /// filter that has that bit; RhinoCommon reports a point cloud as PointSet.
        /// </summary>
        public ObjectType ObjectType => ObjectType.Point;
    }

    public enum MaterialSource { Object, Layer }

    public class Layer
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; }
        public int RenderMaterialIndex { get; set; } = -1;
        public MaterialSource RenderMaterialSource { get; set; }

        internal Layer Copy() => (Layer)MemberwiseClone();
    }

    public enum OpacityMode { Blend, Cutout }

    public class Material
    {
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double RoughnessFactor { get; set; }
        public double MetallicFactor { get; set; }
        public OpacityMode OpacityMode { get; set; }
        /// <summary>Texture files by their use: Bitmap, Opacity, Bump, Occlusion, Roughness, Metallic.</summary>
        public Dictionary<string, string> Textures { get; } = new Dictionary<string, string>();
        internal bool InDocument { get; set; }

        public bool SetBitmapTexture(string path) => SetTexture("Bitmap", path);
        public bool SetOpacityTexture(string path) => SetTexture("Opacity", path);
        public bool SetBumpTexture(string path) => SetTexture("Bump", path);
        public bool SetOcclusionTexture(string path) => SetTexture("Occlusion", path);
        public bool SetRoughnessTexture(string path) => SetTexture("Roughness", path);
        public bool SetMetallicTexture(string path) => SetTexture("Metallic", path);

        /// <summary>Only a material that belongs to a document has changes to commit.</summary>
        public bool CommitChanges() => InDocument;

        private bool SetTexture(string use, string path)
        {
            if (!System.IO.File.Exists(path)) return false;
            Textures[use] = path;
            return true;
        }
    }

    namespace Tables
    {
        public class ObjectTable
        {
            private readonly List<RhinoObject> objects = new List<RhinoObject>();

            public IEnumerable<RhinoObject> GetObjectList(ObjectType filter) => objects.Where(o => (o.ObjectType & filter) != 0).ToList();

            /// <summary>
            /// deleteOriginal is ignored: the geometry is always moved in place and the same id
            /// comes back, while Rhino, given false, keeps the original and returns the id of a
            /// moved copy.
            /// </summary>
            public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
            {
                var o = objects.FirstOrDefault(x => x.Id == objectId);
                if (o == null) return Guid.Empty;
                o.Geometry.Transform(xform);
                RhinoDoc.Changed = true;
                return o.Id;
            }

            internal RhinoObject Add(GeometryBase geometry, int layerIndex)
            {
                var o = new RhinoObject(geometry, layerIndex);
                objects.Add(o);
                RhinoDoc.Changed = true;
                return o;
            }
        }

        public class LayerTable
        {
            private readonly List<Layer> layers = new List<Layer>();

            public int Count => layers.Count;

            /// <summary>A copy: changes reach the document through Modify.</summary>
            public Layer this[int index] => layers[index].Copy();

            public string FullPath(int index)
            {
                var layer = layers[index];
                var parent = layers.FindIndex(l => l.Id == layer.ParentLayerId);
                return parent < 0 ? layer.Name : FullPath(parent) + "::" + layer.Name;
            }

            public int FindByFullPath(string layerPath, int notFoundReturnValue)
            {
                for (int i = 0; i < layers.Count; i++)
                    if (string.Equals(FullPath(i), layerPath, StringComparison.OrdinalIgnoreCase)) return i;
                return notFoundReturnValue;
            }

            /// <summary>Adds a top-level layer; -1 when one of that name exists.</summary>
            public int Add(string layerName, Color layerColor)
            {
                if (string.IsNullOrEmpty(layerName) || FindByFullPath(layerName, -1) >= 0) return -1;
                layers.Add(new Layer { Name = layerName, Color = layerColor });
                RhinoDoc.Changed = true;
                return layers.Count - 1;
            }

            public bool Modify(Layer newSettings, int layerIndex, bool quiet)
            {
                if (layerIndex < 0 || layerIndex >= layers.Count) return false;
                var copy = newSettings.Copy();
                copy.Id = layers[layerIndex].Id;
                layers[layerIndex] = copy;
                RhinoDoc.Changed = true;
                return true;
            }
        }

        public class MaterialTable
        {
            private readonly List<Material> materials = new List<Material>();

            public int Count => materials.Count;
            public Material this[int index] => materials[index];

            public int Add(Material material)
            {
                // The given object itself is stored and marked as in the document, so later edits
                // to it reach the document with no further call; RhinoCommon's MaterialTable.Add
                // stores a copy.
                material.InDocument = true;
                materials.Add(material);
                RhinoDoc.Changed = true;
                return materials.Count - 1;
            }
        }

        public class ViewTable
        {
            public void Redraw() => RhinoDoc.Changed = true;
        }
    }
}
