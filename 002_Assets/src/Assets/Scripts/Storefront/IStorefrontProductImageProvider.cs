/*
 * Loads a product texture through an enumerator and passes the result to a callback.
 */
using System;
using System.Collections;
using UnityEngine;

public interface IStorefrontProductImageProvider
{
    IEnumerator Load(string resourcePath, Action<Texture2D> completed);
}
