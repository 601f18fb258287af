/*
 * Unity property attribute that stores one Type in propType next to the field it marks.
 */
using System;
using UnityEngine;

public class BitMaskAttribute : PropertyAttribute
{
    public Type propType;

    public BitMaskAttribute(Type aType)
    {
        propType = aType;
    }
}
