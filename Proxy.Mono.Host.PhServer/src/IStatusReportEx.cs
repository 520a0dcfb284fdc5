/*
 * Declares callbacks telling an implementer that a settings context was added, deleted or changed.
 */
using Proxy.Mono.Host.PhSettings;

namespace Proxy.Mono.Host.PhServer
{
  public interface IStatusReportEx
  {
    void ProcessSettingsContextAdded(SettingsContext ctx);
    void ProcessSettingsContextDeleted(SettingsContext ctx);
    void ProcessSettingsContextChanged(SettingsContext ctx);
  }
}
