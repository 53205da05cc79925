using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LORVIVIO.Model.Dialogue
{
    /// <summary>
    /// One change a user made, with the actions that take it back and make it again.
    /// </summary>
    public class UndoableChangeEventArgs : EventArgs
    {
        public UndoableChangeEventArgs(Action undo, Action redo)
        {
            Undo = undo;
            Redo = redo;
        }

        public Action Undo { get; private set; }

        public Action Redo { get; private set; }
    } // UndoableChangeEventArgs

    /// <summary>
    /// Base of the mission, conversation and line view models. Every change made through a
    /// property or a public add, remove or move is reported as an undoable change and marks the
    /// owning mission dirty.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<UndoableChangeEventArgs> UndoableChange;

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion // Events

        #region Properties
        /// <summary>
        /// The mission whose dirty state this view model's changes set.
        /// </summary>
        protected abstract MissionDialogue OwnerMission { get; }
        #endregion // Properties

        #region Protected Methods
        /// <summary>
        /// Sets a property's field; a new value is announced and recorded with the old one.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] String name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            T oldValue = field;
            field = value;
            OnPropertyChanged(name);
            PropertyInfo property = GetType().GetProperty(name);
            OnUndoableChange(() => property.SetValue(this, oldValue, null), () => property.SetValue(this, value, null));
        }

        /// <summary>
        /// Inserts an item (-1 appends); a recorded insert can be undone.
        /// </summary>
        protected T InsertItem<T>(ObservableCollection<T> items, int index, T item, bool record)
        {
            if (index < 0)
            {
                index = items.Count;
            }
            items.Insert(index, item);
            if (record)
            {
                OnUndoableChange(() => items.Remove(item), () => items.Insert(index, item));
            }
            return item;
        }

        protected void RemoveItem<T>(ObservableCollection<T> items, int index)
        {
            T item = items[index];
            items.RemoveAt(index);
            OnUndoableChange(() => items.Insert(index, item), () => items.RemoveAt(index));
        }

        protected void MoveItem<T>(ObservableCollection<T> items, T item, int newIndex)
        {
            int oldIndex = items.IndexOf(item);
            items.Move(oldIndex, newIndex);
            OnUndoableChange(() => items.Move(newIndex, oldIndex), () => items.Move(oldIndex, newIndex));
        }

        /// <summary>
        /// Marks the mission dirty and tells the undo manager. Undoing or redoing a change marks
        /// the mission dirty again.
        /// </summary>
        protected void OnUndoableChange(Action undo, Action redo)
        {
            MarkDirty();
            EventHandler<UndoableChangeEventArgs> handler = UndoableChange;
            if (handler != null)
            {
                handler(this, new UndoableChangeEventArgs(() => { undo(); MarkDirty(); }, () => { redo(); MarkDirty(); }));
            }
        }
        #endregion // Protected Methods

        #region Private Methods
        private void MarkDirty()
        {
            MissionDialogue mission = OwnerMission;
            if (mission != null)
            {
                mission.DirtyManager.Dirty = true;
            }
        }
        #endregion // Private Methods
    } // ViewModelBase

    /// <summary>
    /// Whether a mission has changes that are not saved.
    /// </summary>
    public class DirtyManager : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool m_dirty;

        public bool Dirty
        {
            get { return m_dirty; }
            set
            {
                if (m_dirty != value)
                {
                    m_dirty = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Dirty"));
                    }
                }
            }
        }
    } // DirtyManager
} // LORVIVIO.Model.Dialogue {Namespace}
