// Stand-in for the host's UI foundation (SDM.UI.Foundation.*): themed control base, toasts,
// localisation and the settings-page registration, with only the members this plug-in calls.
using System.Collections.Concurrent;
using System.Reflection;
using System.Resources;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Equipment.Operation;

namespace SDM.UI.Foundation
{
    /// <summary>带主题的用户控件基类。</summary>
    public class ThemedUserControl : System.Windows.Controls.UserControl
    {
    }

    public enum ToastLevel { Success, Warning, Error }

    public sealed record ToastMessage(string Text, ToastLevel Level);

    public static class ToastExtensions
    {
        /// <summary>在事件聚合器上发布一条提示。</summary>
        public static void PublishToast(this IEventAggregator events, string text, ToastLevel level)
            => events.GetEvent<PubSubEvent<ToastMessage>>().Publish(new ToastMessage(text, level));
    }
}

namespace SDM.UI.Foundation.Localization
{
    /// <summary>本地化资源注册。</summary>
    public interface ILocalizationService
    {
        void RegisterResourceProviders(string name, Assembly assembly);
    }

    /// <summary>把程序集的 Resources/{name} 资源加入 <see cref="Loc"/>。</summary>
    public sealed class LocalizationService : ILocalizationService
    {
        public void RegisterResourceProviders(string name, Assembly assembly)
            => Loc.Register(name, new ResourceManager($"{assembly.GetName().Name}.Resources.{name}", assembly));
    }

    /// <summary>按键取本地化文本，未注册时返回回退文本。</summary>
    public static class Loc
    {
        private static readonly ConcurrentDictionary<string, ResourceManager> Providers = new();

        internal static void Register(string name, ResourceManager resources) => Providers[name] = resources;

        public static string T(string key, string fallback)
        {
            foreach (var resources in Providers.Values)
            {
                if (resources.GetString(key) is { } text)
                {
                    return text;
                }
            }

            return fallback;
        }
    }
}

namespace SDM.UI.Foundation.Settings
{
    /// <summary>复合设置页中的一个成员：宿主设置壳列出它，并在每次保存后执行 PostSaveAction。</summary>
    public sealed record CompositeAppMemberDescriptor(
        Type OptionsType,
        string CompositeId,
        string TitleKey,
        int Order,
        bool RestartWithApplication,
        OperationMode MinMode,
        Action<object> PostSaveAction);

    public static class CompositeSettingsExtensions
    {
        public static IServiceCollection RegisterCompositeAppMember<TOptions>(
            this IServiceCollection services,
            string compositeId,
            string titleKey,
            int order,
            bool restartWithApplication,
            OperationMode minMode,
            Action<TOptions> postSaveAction)
            => services.AddSingleton(new CompositeAppMemberDescriptor(
                typeof(TOptions), compositeId, titleKey, order, restartWithApplication, minMode,
                options => postSaveAction((TOptions)options)));
    }
}
