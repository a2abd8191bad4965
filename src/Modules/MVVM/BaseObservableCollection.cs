/*
 * Captures the constructing thread's SynchronizationContext and sends all five protected mutation
 * overrides through Invoke, so inserts, replacements, moves, removals and clears, along with their
 * change events, run on that thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace VirtualCamera.Modules.MVVM
{
    /// <summary>
    /// 可由背景執行緒變更的集合: 變更交給建立它的執行緒 (畫面) 執行
    /// </summary>
    class BaseObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// This is captured at construction and is null when the collection is built on a thread
        /// without a context; changes then run on whatever thread makes them.
        /// </summary>
        private readonly SynchronizationContext _Context = SynchronizationContext.Current;

        protected override void InsertItem(int index, T item) => Invoke(() => base.InsertItem(index, item));

        protected override void SetItem(int index, T item) => Invoke(() => base.SetItem(index, item));

        protected override void MoveItem(int oldIndex, int newIndex) => Invoke(() => base.MoveItem(oldIndex, newIndex));

        protected override void RemoveItem(int index) => Invoke(() => base.RemoveItem(index));

        protected override void ClearItems() => Invoke(() => base.ClearItems());

        private void Invoke(Action action)
        {
            // Calls already on the captured context run inline.
            if (_Context == null || _Context == SynchronizationContext.Current)
            {
                action();
            }
            else
            {
                // Send blocks the caller until the change has run on the owning thread, so the
                // collection is already updated when the mutating method returns.
                _Context.Send(_ => action(), null);
            }
        }
    }
}
