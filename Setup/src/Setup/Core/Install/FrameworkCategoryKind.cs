/*
 * Four framework categories; Framework is 0, the default value.
 */
namespace Setup.Core.Install;

public enum FrameworkCategoryKind
{
    Framework,
    ApplicationService,
    WorkflowService,
    Web,
}
