/*
 * A UserControl base that adds instances to a shared static list, locking on the list. Subclasses
 * get no-op hooks: SetBusy, and Attach, which OnLoad calls with true after the base load and
 * OnHandleDestroyed calls with false before the base teardown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WeltaNor.Controls
{
    public class ControlBase : UserControl
    {
        static internal List<ControlBase> ControlBaseList = new List<ControlBase>();

        static internal void
        AddControlBase(ControlBase ctrl)
        {
            lock (ControlBaseList)
            {
                ControlBaseList.Add(ctrl);
            }
        }

        protected internal virtual void
        SetBusy(bool busy)
        {
        }

        protected override void
        OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Attach(true);
        }

        protected override void
        OnHandleDestroyed(EventArgs e)
        {
            Attach(false);

            base.OnHandleDestroyed(e);
        }

        protected virtual void
        Attach(bool attach)
        {
        }
    }
}
