// Stand-in for the installer framework that hosts the install wizards: the attributes that mark
// what the summary page shows.
using System;

namespace EPiServer.Install.UI
{
    /// <summary>Names the resources of a class's summary texts and the resource of its title.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WizardSummaryAttribute : Attribute
    {
        public Type ResourcesClass { get; set; }
        public string TitleResourceId { get; set; }
    }

    /// <summary>A property that the summary page shows, with the resources of its category and description.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WizardSummaryItemAttribute : Attribute
    {
        public string CategoryResourceId { get; set; }
        public string DescriptionResourceId { get; set; }
    }

    /// <summary>A property whose value has summary items of its own.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WizardSummaryExtensionAttribute : Attribute
    {
    }
}

namespace EPiServer.Install.Common
{
    /// <summary>A value that the installer keeps for a wizard.</summary>
    public class VersionedReferenceTypeValue<T> where T : class
    {
        public T Value { get; set; }
    }
}

namespace EPiServer.Install.MetaData
{
    /// <summary>An action that an installation carries out.</summary>
    public class InstallationAction
    {
    }
}
