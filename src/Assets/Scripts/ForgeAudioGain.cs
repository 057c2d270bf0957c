/*
 * Multiplies every sample through this audio filter by the furnace or effects user gain, skipping
 * unity gain.
 */
using UnityEngine;
using UnityEngine.Audio;
public sealed class ForgeAudioGain:MonoBehaviour{public bool furnace;void OnAudioFilterRead(float[]data,int channels){float g=furnace?ForgeUserSettings.FurnaceGain:ForgeUserSettings.EffectsGain;if(g==1f)return;for(int i=0;i<data.Length;i++)data[i]*=g;}}
