/*
 * Exposes an item's label text and an event for label changes.
 */
using System;
using UnityEngine;

namespace Physical
{
    public interface IPhysicalItemLabel
    {
        string ItemLabel { get; }
        event Action LabelChanged;
    }
}
