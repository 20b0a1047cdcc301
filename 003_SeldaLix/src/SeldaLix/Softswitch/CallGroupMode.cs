using System;

namespace SeldaLix.Softswitch
{
    public enum CallGroupMode { serial, parallel, queue }
}
