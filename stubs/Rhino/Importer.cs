// Stand-in for Rhino's file import (Rhino and its SketchUp reader cannot run here): reads the
// file as Wavefront OBJ text. "v x y z" lines are points; a "g name" or "o name" line puts the
// points after it on a layer of that name, made when missing; each group becomes one object.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace Rhino
{
    internal static class Importer
    {
        /// <summary>Returns the number of objects added.</summary>
        internal static int Import(RhinoDoc doc, string path)
        {
            if (!File.Exists(path))
            {
                RhinoApp.WriteLine("File not found: " + path);
                return 0;
            }
            int added = 0, layer = 0;
            var points = new List<Point3d>();
            void AddGroup()
            {
                if (points.Count > 0) { doc.Objects.Add(new PointCloud(points), layer); added++; }
                points = new List<Point3d>();
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && parts[0] == "v")
                {
                    var xyz = parts.Skip(1).Take(3).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                    points.Add(new Point3d(xyz[0], xyz[1], xyz[2]));
                }
                else if (parts.Length >= 2 && (parts[0] == "g" || parts[0] == "o"))
                {
                    AddGroup();
                    string name = string.Join(" ", parts.Skip(1));
                    layer = doc.Layers.FindByFullPath(name, -1);
                    if (layer < 0) layer = doc.Layers.Add(name, Color.Black);
                }
            }
            AddGroup();
            RhinoApp.WriteLine($"Imported {added} objects from {Path.GetFileName(path)}.");
            return added;
        }
    }
}
