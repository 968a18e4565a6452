/*
 * Carries a single value of any type as event data, fixed at construction.
 */
using System;

namespace Fenvaza.Bruker.Common {
    public class EventArgs<T> : System.EventArgs {
        T data;

        public T Data {
            get {
                return this.data;
            }
        }

        public EventArgs(T data) {
            this.data = data;
        }
    }
}
