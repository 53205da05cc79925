using System;
using System.Reflection;

namespace DialogueStar
{
    /// <summary>
    /// The program's title, version, copyright and description, read from the assembly, for the
    /// about dialog.
    /// </summary>
    public class ApplicationAttributes
    {
        #region Static Members
        /// <summary>
        /// Created when the class is first used; the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static readonly ApplicationAttributes m_attributes = new ApplicationAttributes(Assembly.GetExecutingAssembly());

        public static ApplicationAttributes Attributes
        {
            get { return m_attributes; }
        }
        #endregion // Static Members

        #region Constructor(s)
        private ApplicationAttributes(Assembly assembly)
        {
            // Each of the three attribute reads expects the assembly to carry that attribute.
            Title = assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
            // The version comes from the assembly name rather than from an attribute.
            Version = assembly.GetName().Version.ToString();
            Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            Description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
        }
        #endregion // Constructor(s)

        #region Properties
        public String Title { get; private set; }

        public String Version { get; private set; }

        public String Copyright { get; private set; }

        public String Description { get; private set; }
        #endregion // Properties
    } // ApplicationAttributes
} // DialogueStar {Namespace}
