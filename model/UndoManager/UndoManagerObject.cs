/*
 * Keeps an undo stack and a redo stack of steps, each step a list of changes reported by the
 * registered view models through UndoableChange. A change made outside a composite is a step of
 * its own, while changes between StartCompositeUndo and the matching EndCompositeUndo are pushed
 * together as one step. Undo pops a step, runs it backwards and pushes it for redo; Redo does the
 * reverse. Any new step clears the redo history, and changes raised while a step is applied are
 * ignored.
 */
using System;
using System.Collections.Generic;

namespace LORVIVIO.Model.Dialogue.UndoManager
{
    /// <summary>
    /// Records the changes of the view models registered with it, one step each or many in a
    /// composite step, and takes them back and makes them again.
    /// </summary>
    public class UndoManagerObject
    {
        #region Variables
        /// <summary>
        /// The top of each stack is the most recent step, and a pushed step always holds at least
        /// one change.
        /// </summary>
        private readonly Stack<List<UndoableChangeEventArgs>> m_undoStack = new Stack<List<UndoableChangeEventArgs>>();
        private readonly Stack<List<UndoableChangeEventArgs>> m_redoStack = new Stack<List<UndoableChangeEventArgs>>();
        private List<UndoableChangeEventArgs> m_composite;
        private int m_compositeDepth;
        private bool m_applying;
        #endregion // Variables

        #region Properties
        public Stack<List<UndoableChangeEventArgs>> UndoStack
        {
            get { return m_undoStack; }
        }

        public Stack<List<UndoableChangeEventArgs>> RedoStack
        {
            get { return m_redoStack; }
        }
        #endregion // Properties

        #region Public Methods
        public void RegisterViewModel(ViewModelBase viewModel)
        {
            // Removing first keeps a second registration from recording each change twice.
            viewModel.UndoableChange -= ViewModel_UndoableChange;
            viewModel.UndoableChange += ViewModel_UndoableChange;
        }

        public void UnRegisterViewModel(ViewModelBase viewModel)
        {
            viewModel.UndoableChange -= ViewModel_UndoableChange;
        }

        /// <summary>
        /// Changes until the matching EndCompositeUndo are one step; composites may nest.
        /// </summary>
        public void StartCompositeUndo()
        {
            // Only the outermost start creates the list; with Start, Start, End, End the depth
            // goes 1, 2, 1, 0 and a single step is pushed at the last End.
            if (m_compositeDepth++ == 0)
            {
                m_composite = new List<UndoableChangeEventArgs>();
            }
        }

        public void EndCompositeUndo()
        {
            // A composite that gathered nothing pushes no step and leaves the redo stack as it
            // was.
            if (--m_compositeDepth == 0 && m_composite.Count > 0)
            {
                Push(m_composite);
            }
        }

        public void Undo()
        {
            if (m_undoStack.Count > 0)
            {
                List<UndoableChangeEventArgs> step = m_undoStack.Pop();
                Apply(step, true);
                m_redoStack.Push(step);
            }
        }

        public void Redo()
        {
            if (m_redoStack.Count > 0)
            {
                List<UndoableChangeEventArgs> step = m_redoStack.Pop();
                Apply(step, false);
                m_undoStack.Push(step);
            }
        }
        #endregion // Public Methods

        #region Private Methods
        private void Push(List<UndoableChangeEventArgs> step)
        {
            m_undoStack.Push(step);
            // A new change makes the undone steps unreachable, so the redo history is dropped.
            m_redoStack.Clear();
        }

        /// <summary>
        /// Undo runs a step's changes backwards, redo forwards; neither is recorded again.
        /// </summary>
        private void Apply(List<UndoableChangeEventArgs> step, bool undo)
        {
            // Undo and redo actions set properties and collections again, which raises
            // UndoableChange; the flag makes the handler drop those, and the finally clears it
            // even if an action throws.
            m_applying = true;
            try
            {
                for (int i = 0; i < step.Count; ++i)
                {
                    if (undo)
                    {
                        // For a step [A, B], undo runs B then A and redo runs A then B, so each
                        // change is taken back in the state it left.
                        step[step.Count - 1 - i].Undo();
                    }
                    else
                    {
                        step[i].Redo();
                    }
                }
            }
            finally
            {
                m_applying = false;
            }
        }

        private void ViewModel_UndoableChange(Object sender, UndoableChangeEventArgs e)
        {
            if (m_applying)
            {
                return;
            }
            if (m_compositeDepth > 0)
            {
                m_composite.Add(e);
            }
            else
            {
                Push(new List<UndoableChangeEventArgs> { e });
            }
        }
        #endregion // Private Methods
    } // UndoManagerObject
} // LORVIVIO.Model.Dialogue.UndoManager {Namespace}
