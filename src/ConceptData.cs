/*
 * The table of turret models the rigs are built from. Every turret type has seven slots, one per
 * branch key: "default" from level 1, "a" and "b" from the fork at Catalog.BranchLevel, and "a1",
 * "a2", "b1", "b2" from the split at Catalog.SplitLevel. Each slot names one model,
 * "Concept<Type>_<key>", whose meshes Models.Parts loads from <Dir>/<name>.obj. The art tables are
 * not part of this source, so every model here is a blank placeholder: a base, and the parts its
 * hook looks up by name, laid out around the muzzle height Catalog.MuzzleHeight gives that level,
 * and, with no .obj at hand, a box for each part as its mesh (Parts).
 * A part is written Role:Name, with * when it holds a muzzle, ~ when it turns on a joint and
 * @vent / @bed for the points the flame hook reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    public static class ConceptData
    {
        static readonly string[] Keys = { "default", "a", "a1", "a2", "b", "b1", "b2" };

        /// <summary>
        /// The parts every model of a type has (B:Base first when not written), then the parts a
        /// slot adds for its own hook.
        /// Harpoon and Sniper use the plain hook, which names no part.
        /// </summary>
        static readonly (PieceType Type, string Parts, Dictionary<string, string> Adds)[] Table =
        {
            (PieceType.Gun, "T:Mount G:Receiver*", null),
            (PieceType.Cannon, "T:Cradle G:Barrel*", new Dictionary<string, string>
            {
                ["b1"] = "T:WheelsF~ T:WheelsB~",
                ["b2"] = "T:Springs T:Hubs T:CradleBolts",
            }),
            (PieceType.Harpoon, "T:Mount G:Barrel*", null),
            (PieceType.Mortar, "T:Mount G:Tube*", new Dictionary<string, string>
            {
                ["b"] = "T:Crate T:Shells",
                ["b1"] = "T:Crate T:Corners T:Shells",
                ["b2"] = "T:Shells",
            }),
            (PieceType.Tesla, "T:Coil*", new Dictionary<string, string>
            {
                ["b"] = "T:Disc",
                ["b1"] = "T:Jars",
                ["b2"] = "T:Dish",
            }),
            (PieceType.Flame, "B:Base@bed T:Mount@vent G:Nozzle* G:Glow", null),
            (PieceType.Sniper, "T:Mount G:Barrel*", null),
            (PieceType.Bubble, "B:Towers B:Core* B:Sphere", new Dictionary<string, string>
            {
                ["a"] = "T:BubblesFL* T:BubblesFR* T:BubblesBL* T:BubblesBR*",
            }),
            (PieceType.Mender, "T:Mount", new Dictionary<string, string>
            {
                ["default"] = "G:ForearmL~ G:Wrench~* G:Injector~*",
                ["a"] = "G:Claw* G:FingerL~ G:FingerR~",
                ["a1"] = "T:Hub G:Injector* G:Cross",
                ["a2"] = "G:Core* G:ArmR~ G:WrenchR~ G:WrenchB~ G:Injector",
                ["b"] = "G:Injector*",
                ["b1"] = "G:Wrench~*",
                ["b2"] = "G:ArmL~ G:Claw~* G:ArmR~ G:Injector*",
            }),
        };

        static readonly Dictionary<(PieceType, string), ConceptSlotData> Slots = new Dictionary<(PieceType, string), ConceptSlotData>();
        static readonly Dictionary<string, ConceptModelData> Named = new Dictionary<string, ConceptModelData>();

        static ConceptData()
        {
            foreach (var (type, parts, adds) in Table)
            {
                for (int k = 0; k < Keys.Length; k++)
                {
                    string key = Keys[k];
                    int level = key == "default" ? 1 : key.Length == 1 ? Catalog.BranchLevel : Catalog.SplitLevel;
                    string name = "Concept" + type + "_" + key;
                    string own = adds != null && adds.TryGetValue(key, out string more) ? more : "";
                    string all = (parts.StartsWith("B:Base") ? "" : "B:Base ") + parts + " " + own;
                    Named[name] = Build(name, type, level, all.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    Slots[(type, key)] = new ConceptSlotData { Key = key, Model = name, Level = level };
                }
            }
        }

        /// <summary>
        /// The slot a turret shows at a level on a branch: the split's slot from its level on, the
        /// branch's from the fork, else "default". Null for a piece type with no models.
        /// </summary>
        public static ConceptSlotData Slot(PieceType type, int level, int branch)
        {
            int first = Catalog.FirstOf(branch), second = Catalog.SecondOf(branch);
            string key = first == 0 || level < Catalog.BranchLevel ? "default"
                : (first == 1 ? "a" : "b") + (second > 0 && level >= Catalog.SplitLevel ? second.ToString() : "");
            return Slots.TryGetValue((type, key), out ConceptSlotData slot) ? slot : null;
        }

        /// <summary>Null for an unknown name.</summary>
        public static ConceptModelData Model(string name)
        {
            return name != null && Named.TryGetValue(name, out ConceptModelData model) ? model : null;
        }

        static readonly Dictionary<string, Dictionary<string, Models.Part>> Boxes = new Dictionary<string, Dictionary<string, Models.Part>>();
        static readonly int[] Cube = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

        /// <summary>
        /// The meshes of a model: its .obj when there is one, else the placeholder, each part a
        /// grey box of its Box (gun parts darker) in model space, one material named after the part.
        /// </summary>
        public static Dictionary<string, Models.Part> Parts(ConceptModelData model)
        {
            if (Models.Has(model.Name)) return Models.Parts(model.Name);
            if (Boxes.TryGetValue(model.Name, out var parts)) return parts;
            parts = new Dictionary<string, Models.Part>();
            foreach (var p in model.Parts)
            {
                var mesh = new Mesh { name = model.Name + "." + p.Name };
                mesh.SetVertices(Enumerable.Range(0, 8).Select(i => p.Box.center
                    + Vector3.Scale(p.Box.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))).ToList());
                mesh.SetTriangles(Cube, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                Color c = p.Role == ConceptRole.Gun ? new Color(0.25f, 0.27f, 0.3f) : new Color(0.5f, 0.52f, 0.55f);
                parts[p.Name] = new Models.Part { Name = p.Name, Mesh = mesh, Colors = new[] { c }, Emits = new[] { Color.black }, Names = new[] { "Concept" + p.Name } };
            }
            return Boxes[model.Name] = parts;
        }

        /// <summary>
        /// Lays the parts out: the base on the ground, other base parts on top of it, turning parts
        /// under the muzzle height and gun parts at it, pointing along +z, each role in a row
        /// across x. Gun parts hold their muzzle at the front, the rest at the top, facing up.
        /// </summary>
        static ConceptModelData Build(string name, PieceType type, int level, string[] tokens)
        {
            float h = Catalog.MuzzleHeight(type, level);
            var parts = new List<ConceptPartData>();
            var muzzles = new List<ConceptMuzzleData>();
            var box = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(1.4f, 0.6f, 1.4f));
            // Each role's row leaves the base itself out.
            string[] rows = tokens.Select(t => t.StartsWith("B:Base") ? "" : t.Substring(0, 1)).ToArray();
            for (int i = 0; i < tokens.Length; i++)
            {
                string[] bits = tokens[i].Substring(2).Split('@');
                string part = bits[0].Trim('*', '~');
                ConceptRole role = tokens[i][0] == 'G' ? ConceptRole.Gun : tokens[i][0] == 'T' ? ConceptRole.Turn : ConceptRole.Base;
                int row = rows.Take(i).Count(r => r == rows[i]);
                int count = rows.Count(r => r == rows[i]);
                float x = (row - (count - 1) / 2f) * 0.35f;
                Bounds b;
                Vector3 hinge;
                if (rows[i] == "")
                {
                    b = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(1.4f, 0.6f, 1.4f));
                    hinge = Vector3.zero;
                }
                else if (role == ConceptRole.Gun)
                {
                    b = new Bounds(new Vector3(x, h, 0.35f), new Vector3(0.2f, 0.2f, 0.7f));
                    hinge = new Vector3(x, h, 0f);
                }
                else
                {
                    float y = role == ConceptRole.Turn ? h - 0.35f : 0.9f;
                    b = new Bounds(new Vector3(x, y, 0f), new Vector3(0.3f, 0.4f, 0.3f));
                    hinge = new Vector3(x, b.min.y, 0f);
                }
                box.Encapsulate(b);
                var data = new ConceptPartData { Name = part, Role = role, Hinge = hinge, Box = b };
                if (bits[0].Contains('~'))
                {
                    data.Joint = new ConceptJoint { Axis = Vector3.right, Lo = -90f, Hi = 90f };
                }
                if (bits.Length > 1)
                {
                    data.Points = bits.Skip(1).ToDictionary(p => p, p => new[] { new Vector3(b.center.x, b.max.y, b.center.z) });
                }
                if (bits[0].Contains('*'))
                {
                    muzzles.Add(role == ConceptRole.Gun
                        ? new ConceptMuzzleData { Part = part, P = new Vector3(x, h, b.max.z), D = Vector3.forward }
                        : new ConceptMuzzleData { Part = part, P = new Vector3(b.center.x, b.max.y, b.center.z), D = Vector3.up });
                }
                parts.Add(data);
            }
            var model = new ConceptModelData
            {
                Name = name,
                Parts = parts.ToArray(),
                Muzzles = muzzles.ToArray(),
                Box = box,
                Kick = Catalog.Shoots(type) ? 0.06f : 0f,
            };
            if (parts.Any(p => p.Role == ConceptRole.Gun))
            {
                model.Pivot = new Vector3(0f, h, 0f);
            }
            if (type == PieceType.Mortar)
            {
                // The tube rests raised and lobs between 40 and 75 degrees.
                model.Raised = 50f;
                model.Lo = 40f;
                model.Hi = 75f;
            }
            return model;
        }
    }
}
