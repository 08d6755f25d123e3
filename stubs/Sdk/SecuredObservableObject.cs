// Stand-in for the host's permission-checked MVVM base (SDM.UI.Foundation.Mvvm): one command per
// [PermissionCommand] method, named like CommunityToolkit's RelayCommand.
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Security;

namespace SDM.UI.Foundation.Mvvm
{
    /// <summary>
    /// 为派生类的每个 [PermissionCommand] 方法创建命令：同步方法为 <see cref="PermissionCommand"/>，
    /// 返回 Task 的为 <see cref="AsyncPermissionCommand"/>；按名称暴露在 <see cref="Commands"/> 上供 XAML 绑定。
    /// </summary>
    public abstract class SecuredObservableObject : ObservableObject
    {
        protected SecuredObservableObject(
            ISecurityService? securityService,
            IEventAggregator eventAggregator,
            ISecurityAuditService? auditService,
            IDialogService? dialogService)
        {
            var commands = new Dictionary<string, ICommand>();
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = method.GetCustomAttribute<PermissionCommandAttribute>();
                if (attribute is null)
                {
                    continue;
                }

                // CreatePackageAsync gives CreatePackageCommand, as CommunityToolkit names it.
                var baseName = method.Name.EndsWith("Async", StringComparison.Ordinal) ? method.Name[..^5] : method.Name;
                var name = baseName + "Command";
                commands[name] = typeof(Task).IsAssignableFrom(method.ReturnType)
                    ? new AsyncPermissionCommand(this, name, method, attribute, securityService, eventAggregator, auditService)
                    : new PermissionCommand(this, name, method, attribute, securityService, eventAggregator, auditService);
            }

            Commands = commands;
        }

        /// <summary>命令表，例如 Commands[CreatePackageCommand]。</summary>
        public IReadOnlyDictionary<string, ICommand> Commands { get; }
    }

    /// <summary>按权限执行的命令：有权限、CanExecute 方法同意且没有运行中的执行时可执行；每次执行都记审计。</summary>
    public class PermissionCommand : ICommand
    {
        private readonly string _name;
        private readonly PermissionCommandAttribute _attribute;
        private readonly MethodInfo? _canExecute;
        private readonly ISecurityService? _securityService;
        private readonly IEventAggregator _eventAggregator;
        private readonly ISecurityAuditService? _auditService;
        private bool _running;

        public PermissionCommand(object owner, string name, MethodInfo method, PermissionCommandAttribute attribute,
            ISecurityService? securityService, IEventAggregator eventAggregator, ISecurityAuditService? auditService)
        {
            Owner = owner;
            Method = method;
            _name = name;
            _attribute = attribute;
            _canExecute = attribute.CanExecute is null
                ? null
                : owner.GetType().GetMethod(attribute.CanExecute, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _securityService = securityService;
            _eventAggregator = eventAggregator;
            _auditService = auditService;
        }

        public event EventHandler? CanExecuteChanged;

        protected object Owner { get; }

        protected MethodInfo Method { get; }

        public bool CanExecute(object? parameter)
            => !_running
               && (_securityService?.HasPermission(_attribute.Permission) ?? true)
               && (_canExecute is null || (bool)_canExecute.Invoke(Owner, null)!);

        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }

            SetRunning(true);
            try
            {
                await InvokeAsync();
                _auditService?.Record(_name, true, _attribute.Permission);
            }
            catch (Exception ex)
            {
                _auditService?.Record(_name, false, ex.Message);
                _eventAggregator.PublishToast(ex.Message, ToastLevel.Error);
            }
            finally
            {
                SetRunning(false);
            }
        }

        protected virtual Task InvokeAsync()
        {
            Method.Invoke(Owner, BindingFlags.DoNotWrapExceptions, null, null, null);
            return Task.CompletedTask;
        }

        private void SetRunning(bool running)
        {
            _running = running;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>异步方法的权限命令；方法接受 CancellationToken 时传入一个。</summary>
    public sealed class AsyncPermissionCommand(object owner, string name, MethodInfo method, PermissionCommandAttribute attribute,
        ISecurityService? securityService, IEventAggregator eventAggregator, ISecurityAuditService? auditService)
        : PermissionCommand(owner, name, method, attribute, securityService, eventAggregator, auditService)
    {
        protected override Task InvokeAsync()
        {
            object?[]? arguments = Method.GetParameters().Length == 1 ? [CancellationToken.None] : null;
            return (Task)Method.Invoke(Owner, BindingFlags.DoNotWrapExceptions, null, arguments, null)!;
        }
    }
}
