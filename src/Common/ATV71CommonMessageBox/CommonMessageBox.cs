using ArchitectureLayer.Architecture;
using DD.FM.Architecture;

namespace ATV71CommonMessageBox
{
    /// <summary>The plug-in's message boxes, shown through the host's dialog.</summary>
    public static class CommonMessageBox
    {
        private const string _FunctionsManagerIdFormat = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        /// <summary>Shows an information box with an OK button.</summary>
        public static void ShowInformation(string title, string text, IKernel kernel)
        {
            FunctionsManagerBrick functionsManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(_FunctionsManagerIdFormat, kernel.DomainId));
            if (functionsManager != null)
            {
                functionsManager.DisplayInformationBox(title, text);
            }
        }
    }
}
