/*
 * Serializable weather and haze settings with defaults; Clone copies all four fields, and Color is
 * a struct, so the copy shares nothing with the source.
 */
using System;
using UnityEngine;

namespace TorreTor.World
{
    [Serializable]
    public sealed class EnvironmentSettings
    {
        public WeatherMode weather;
        public bool hazeEnabled;
        public float hazeDensity = 0.012f;
        public Color hazeColor = new Color(0.62f, 0.72f, 0.78f, 1f);
        public EnvironmentSettings Clone() => new EnvironmentSettings { weather = weather, hazeEnabled = hazeEnabled, hazeDensity = hazeDensity, hazeColor = hazeColor };
    }
}
