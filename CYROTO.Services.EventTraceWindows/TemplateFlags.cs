/*
 * TemplateUserData takes the implicit value 2, following TemplateEventData at 1.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public enum TemplateFlags
    {
        TemplateEventData = 1,
        TemplateUserData
    }
}
