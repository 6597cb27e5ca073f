/*
 * Declares the music stream states Pending, Ready and Failed, numbered 0 to 2.
 */
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public enum MusicStreamState
    {
        Pending = 0,
        Ready = 1,
        Failed = 2
    }
}
