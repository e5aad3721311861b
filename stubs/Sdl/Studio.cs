// Stand-in for Trados Studio's API (Sdl.Desktop.IntegrationApi, Sdl.TranslationStudioAutomation.IntegrationApi,
// Sdl.ProjectAutomation.Core): the application host and its controllers. Outside Trados Studio no project
// or document is open, so the controllers have none. Not the real SDK.
using System;

namespace Sdl.ProjectAutomation.Core
{
    public class ProjectFile
    {
        public ProjectFile SourceFile { get; set; }
        public string LocalFilePath { get; set; }
        public string Folder { get; set; }
        public string Name { get; set; }
        public Guid Id { get; set; }
        public Sdl.Core.Globalization.Language Language { get; set; }
    }

    public interface IProject
    {
        string FilePath { get; }
        ProjectFile[] GetSourceLanguageFiles();
        ProjectFile[] GetTargetLanguageFiles();
    }
}

namespace Sdl.ProjectAutomation.AutomaticTasks
{
    internal class Placeholder { }
}

namespace Sdl.Desktop.IntegrationApi
{
    public static class ApplicationHost<T> where T : class, new()
    {
        public static T Application { get; } = new T();
    }
}

namespace Sdl.Desktop.IntegrationApi.Interfaces
{
    internal class Placeholder { }
}

namespace Sdl.TranslationStudioAutomation.IntegrationApi.Extensions
{
    internal class Placeholder { }
}

namespace Sdl.TranslationStudioAutomation.IntegrationApi
{
    using Sdl.ProjectAutomation.Core;

    public class ProjectsController
    {
        public IProject CurrentProject { get; set; }
    }

    public class Document
    {
        public ProjectFile ActiveFile { get; set; }
        public IProject Project { get; set; }
    }

    public class EditorController
    {
        public Document ActiveDocument { get; set; }
    }

    public static class SdlTradosStudio { }
}

namespace Sdl.TranslationStudioAutomation.IntegrationApi.Internal
{
    /// <summary>The running application: no controller is there outside Trados Studio ("Service" mode).</summary>
    public class SdlTradosStudioApplication
    {
        /// <summary>
        /// Always null in this stub; in Trados Studio it returns the running application's
        /// controller of that type.
        /// </summary>
        public T GetController<T>() where T : class { return null; }
    }
}
