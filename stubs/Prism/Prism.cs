// Stand-in for Prism (modularity, container, events, dialogs), which no registry here serves: only
// the members this plug-in and its host call. The container sits on Microsoft.Extensions.DependencyInjection.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Modularity
{
    /// <summary>宿主加载的模块：先 RegisterTypes，再 OnInitialized。</summary>
    public interface IModule
    {
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);
        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        /// <summary>取服务；未注册时为 null。</summary>
        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        /// <summary>把一组 Microsoft DI 注册复制进容器。</summary>
        void Populate(IServiceCollection services);
    }

    /// <summary>
    /// TViewModel is ignored here; Prism's RegisterForNavigation also ties the view to that view
    /// model.
    /// </summary>
    public static class NavigationRegistrationExtensions
    {
        /// <summary>把视图以导航名注册；视图的构造函数接收视图模型。</summary>
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name)
            => containerRegistry.Register(typeof(object), typeof(TView), name);
    }

    /// <summary>基于 Microsoft DI 的容器；另能解析 Lazy&lt;T&gt;。首次解析时建成。</summary>
    public sealed class ServiceProviderContainerExtension : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        public ServiceProviderContainerExtension()
        {
            _services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
        }

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services)
            {
                _services.Add(descriptor);
            }
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            _services.AddKeyedTransient(from, name, to);
            return this;
        }

        /// <summary>
        /// A type that is not registered gives null in this stub, where Prism's containers throw
        /// instead.
        /// </summary>
        public T Resolve<T>() => (T)(_provider ??= _services.BuildServiceProvider()).GetService(typeof(T))!;

        private sealed class LazyService<T>(IServiceProvider provider) : Lazy<T>(provider.GetRequiredService<T>)
            where T : notnull;
    }
}

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : class, new();
    }

    /// <summary>每种事件类型一个实例。</summary>
    public sealed class EventAggregator : IEventAggregator
    {
        private readonly ConcurrentDictionary<Type, object> _events = new();

        public TEventType GetEvent<TEventType>() where TEventType : class, new()
            => (TEventType)_events.GetOrAdd(typeof(TEventType), _ => new TEventType());
    }

    /// <summary>同步发布给所有订阅者。</summary>
    public class PubSubEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        /// <summary>
        /// Actions are held by strong reference here, while Prism's Subscribe holds only a weak one
        /// by default.
        /// </summary>
        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }

            foreach (var subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }
}

namespace Prism.Dialogs
{
    /// <summary>对话框服务（本插件只传递它）。</summary>
    public interface IDialogService
    {
    }
}
