using System;
namespace ModConfigEnhance.Overview {
    // Shows a hint for the entered target after a short delay; entering the same target again keeps its delay.
    internal sealed class DeferredHint {
        object _target;Func<string> _factory;float _at;bool _shown;
        /// <summary>
        /// A new target restarts the 0.2 s delay. The same target keeps its timer but takes the
        /// newer factory.
        /// </summary>
        internal void Enter(object target,Func<string> factory,float now){if(!ReferenceEquals(_target,target)){_target=target;_at=now+0.2f;_shown=false;}_factory=factory;}
        /// <summary>
        /// A target that fails the valid check is dropped entirely.
        /// </summary>
        internal string Take(float now,Func<object,bool> valid=null){if(_target!=null&&valid!=null&&!valid(_target)){Cancel();return null;}
            // A hint is produced once per target until Cancel or a different target.
            if(_factory==null||_shown||now<_at)return null;_shown=true;return _factory();}
        // Shows the hint at once.
        internal string Focus(object target,Func<string> factory,float now){Enter(target,factory,now);_shown=true;return factory();}
        /// <summary>
        /// Only updates a hint already shown for the same target.
        /// </summary>
        internal string Refresh(object target,Func<string> factory){if(!ReferenceEquals(_target,target))return null;_factory=factory;if(!_shown)return null;return factory();}
        internal void Cancel(){_target=null;_factory=null;_shown=false;}
    }
}
