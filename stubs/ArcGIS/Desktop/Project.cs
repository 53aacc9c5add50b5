// Stands in for ArcGIS.Desktop.Core.Project and its items (ArcGIS Pro SDK): the open project (.aprx path), its items
// (maps), its default geodatabase; SaveAsync writes the project's item names beside it, as a text file, since the .aprx format is Pro's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Core
{
    /// <summary>
    /// Project.Current is set by CreateAsync and OpenAsync. OpenAsync passes each non-empty line of
    /// the file at the path to MapFactory.CreateMap and shows a view of the first map item.
    /// SaveAsync writes the map item names back to that path, one per line.
    /// </summary>
    public class Item
    {
        public Item(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class CreateProjectSettings
    {
        public string LocationPath { get; set; }

        public string Name { get; set; }
    }

    public class Project
    {
        private readonly List<Item> _items = new List<Item>();

        private Project(string path)
        {
            Path = path;
        }

        public static Project Current { get; private set; }

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path);

        public string DefaultGeodatabasePath { get; private set; }

        public IEnumerable<Item> Items => _items;

        public IEnumerable<T> GetItems<T>() where T : Item => _items.OfType<T>();

        internal void AddItem(Item item) => _items.Add(item);

        public void SetDefaultGeoDatabasePath(string path) => DefaultGeodatabasePath = path;

        /// <summary>
        /// Adds .aprx to the name and creates the folder, but writes no project file, unlike Pro.
        /// </summary>
        public static Task<Project> CreateAsync(CreateProjectSettings settings)
        {
            string name = settings.Name.EndsWith(".aprx", StringComparison.OrdinalIgnoreCase) ? settings.Name : settings.Name + ".aprx";
            Directory.CreateDirectory(settings.LocationPath);
            Current = new Project(System.IO.Path.Combine(settings.LocationPath, name));
            return Task.FromResult(Current);
        }

        public static Task<Project> OpenAsync(string path)
        {
            Current = new Project(path);
            if (File.Exists(path))
                foreach (string map in File.ReadAllLines(path).Where(x => x.Length > 0))
                    MapFactory.Instance.CreateMap(map);
            if (Current.GetItems<MapProjectItem>().FirstOrDefault() is MapProjectItem first)
                MapView.Active = new MapView(first.GetMap());
            return Task.FromResult(Current);
        }

        public Task<bool> SaveAsync()
        {
            File.WriteAllLines(Path, GetItems<MapProjectItem>().Select(x => x.Name));
            return Task.FromResult(true);
        }
    }
}

namespace ArcGIS.Desktop.Internal.Core
{
    public interface IItemInternal
    {
        void RefreshChildren();
    }
}
