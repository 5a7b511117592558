// Stand-in for the video management client's SDK (assembly VideoOS.Platform, not served by any
// package registry): plain types holding only the members the plug-in uses. No host runs here, so
// the environment is one local site with an empty item tree.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform
{
    public enum EnvironmentType
    {
        SmartClient,
        Administration,
        Service,
        Standalone
    }

    public enum FolderType
    {
        No,
        SystemDefined,
        UserDefined
    }

    public enum HasChildren
    {
        No,
        Yes,
        Unknown
    }

    /// <summary>
    /// Ids of the kinds of item the plug-in looks for.
    /// </summary>
    public static class Kind
    {
        public static readonly Guid Camera = new Guid("5135ba21-f1dc-4321-806a-6ce2017343c0");
        public static readonly Guid Server = new Guid("7dda3e03-8a13-4d6f-a7e0-f8d4a0c8b42f");
    }

    /// <summary>
    /// Identifies one item; it is plain data so it can be stored as JSON and read back.
    /// </summary>
    public class FQID
    {
        public Guid ObjectId { get; set; }
        public Guid Kind { get; set; }
        public FolderType FolderType { get; set; } = FolderType.No;

        public override string ToString()
        {
            return ObjectId + "/" + Kind + "/" + FolderType;
        }
    }

    public class Item
    {
        private readonly List<Item> _children = new List<Item>();

        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }

        public FQID FQID { get; }
        public string Name { get; }
        public HasChildren HasChildren => _children.Count > 0 ? HasChildren.Yes : HasChildren.No;

        public List<Item> GetChildren()
        {
            return new List<Item>(_children);
        }
    }

    /// <summary>
    /// The host's environment: which kind of application loaded the plug-in and the site it is
    /// logged in to.
    /// </summary>
    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public EnvironmentType EnvironmentType { get; set; } = EnvironmentType.SmartClient;

        public Item MasterSite { get; } = new Item(new FQID { ObjectId = Guid.NewGuid(), Kind = Kind.Server }, Environment.MachineName);
    }
}

namespace VideoOS.Platform.Login
{
    public class LoginSettings
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Keeps one login per site, made on first request. Its name is the machine's, which is how
    /// the plug-in keys its operator row (one per machine).
    /// </summary>
    public static class LoginSettingsCache
    {
        private static readonly Dictionary<Guid, LoginSettings> _cache = new Dictionary<Guid, LoginSettings>();

        public static LoginSettings GetLoginSettings(Item site)
        {
            lock (_cache)
            {
                if (!_cache.TryGetValue(site.FQID.ObjectId, out LoginSettings settings))
                {
                    settings = new LoginSettings { Name = Environment.MachineName };
                    _cache.Add(site.FQID.ObjectId, settings);
                }
                return settings;
            }
        }
    }
}

namespace VideoOS.Platform.Admin
{
    public class ItemNode
    {
    }

    public class SecurityAction
    {
    }
}

namespace VideoOS.Platform.Messaging
{
    public class Message
    {
    }
}
