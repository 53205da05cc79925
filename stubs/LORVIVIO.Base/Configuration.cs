// Stand-in for the outside tools framework's tools configuration. It reads the project layout
// from an XML file instead of the studio's own configuration system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace LORVIVIO.Base.Configuration
{
    /// <summary>
    /// The tools configuration: the tools bin folder, the game project and its DLC projects.
    /// </summary>
    public interface IConfig
    {
        String ToolsBin { get; }
        IProject Project { get; }
        IDictionary<String, IProject> DLCProjects { get; }
    }

    /// <summary>
    /// A project with its root folder and branches.
    /// </summary>
    public interface IProject
    {
        String Root { get; }
        IBranch DefaultBranch { get; }
        IDictionary<String, IBranch> Branches { get; }
    }

    /// <summary>
    /// A branch with its assets and script folders and the platforms it targets.
    /// </summary>
    public interface IBranch
    {
        String Assets { get; }
        String Script { get; }
        IDictionary<LORVIVIO.Platform.Platform, String> Targets { get; }
    }

    /// <summary>
    /// Creates the configuration from the XML file named by the DIALOGUESTAR_PROJECT environment
    /// variable, else project.xml in the current folder. Relative paths in the file are relative
    /// to the file itself.
    /// </summary>
    public static class ConfigFactory
    {
        #region Constants
        public const String EnvironmentVariable = "DIALOGUESTAR_PROJECT";
        #endregion // Constants

        #region Public Methods
        public static IConfig CreateConfig()
        {
            String filename = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (String.IsNullOrEmpty(filename))
            {
                filename = Path.Combine(Directory.GetCurrentDirectory(), "project.xml");
            }
            filename = Path.GetFullPath(filename);
            XElement root = XDocument.Load(filename).Root;
            String folder = Path.GetDirectoryName(filename);

            Config config = new Config();
            config.ToolsBin = Resolve(folder, (String)root.Attribute("toolsBin"));
            config.Project = ReadProject(folder, root.Element("Project"));
            foreach (XElement dlc in root.Elements("DLCProject"))
            {
                config.DLCProjects.Add((String)dlc.Attribute("name"), ReadProject(folder, dlc));
            }
            return config;
        }
        #endregion // Public Methods

        #region Private Methods
        private static String Resolve(String folder, String path)
        {
            return Path.GetFullPath(Path.Combine(folder, path ?? String.Empty));
        }

        private static Project ReadProject(String folder, XElement element)
        {
            Project project = new Project();
            project.Root = Resolve(folder, (String)element.Attribute("root"));
            foreach (XElement branchElement in element.Elements("Branch"))
            {
                Branch branch = new Branch();
                branch.Assets = Resolve(folder, (String)branchElement.Attribute("assets"));
                branch.Script = Resolve(folder, (String)branchElement.Attribute("script"));
                foreach (XElement target in branchElement.Elements("Target"))
                {
                    String platform = (String)target.Attribute("platform");
                    branch.Targets.Add((LORVIVIO.Platform.Platform)Enum.Parse(typeof(LORVIVIO.Platform.Platform), platform), platform);
                }
                project.Branches.Add((String)branchElement.Attribute("name"), branch);
                if ((bool?)branchElement.Attribute("default") == true || project.DefaultBranch == null)
                {
                    project.DefaultBranch = branch;
                }
            }
            return project;
        }
        #endregion // Private Methods

        #region Classes
        private class Config : IConfig
        {
            public String ToolsBin { get; set; }
            public IProject Project { get; set; }
            public IDictionary<String, IProject> DLCProjects { get; } = new Dictionary<String, IProject>();
        }

        private class Project : IProject
        {
            public String Root { get; set; }
            public IBranch DefaultBranch { get; set; }
            public IDictionary<String, IBranch> Branches { get; } = new Dictionary<String, IBranch>();
        }

        private class Branch : IBranch
        {
            public String Assets { get; set; }
            public String Script { get; set; }
            public IDictionary<LORVIVIO.Platform.Platform, String> Targets { get; } = new Dictionary<LORVIVIO.Platform.Platform, String>();
        }
        #endregion // Classes
    } // ConfigFactory
} // LORVIVIO.Base.Configuration {Namespace}
