// Stand-in for the MediaPlayerCtrl video player plugin: nothing is decoded or drawn; Load reads
// the picture size and length from the MP4 header and playback is a clock advanced by Update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
    public enum MEDIAPLAYER_STATE
    {
        NOT_READY, READY, END, PLAYING, PAUSED, STOPPED, ERROR
    }

    public enum MEDIAPLAYER_ERROR
    {
        NONE, UNREADABLE_FILE, UNSUPPORTED_FORMAT
    }

    public delegate void VideoError(MEDIAPLAYER_ERROR errorCode, MEDIAPLAYER_ERROR errorCodeExtra);

    /// <summary>
    /// Never read by this stub, so no object is given a video texture, unlike the plugin, which
    /// renders the video onto these objects.
    /// </summary>
    public GameObject[] m_TargetMaterial;
    public event VideoError OnVideoError;

    private MEDIAPLAYER_STATE state = MEDIAPLAYER_STATE.NOT_READY;
    private int width, height;
    private float length, position;

    // Playback calls do nothing until a file has loaded.
    private bool Loaded => state != MEDIAPLAYER_STATE.NOT_READY && state != MEDIAPLAYER_STATE.ERROR;

    public void Load(string url)
    {
        UnLoad();
        string path = url != null && url.StartsWith("file://") ? url.Substring(7) : url;
        MEDIAPLAYER_ERROR error;
        try
        {
            error = ReadHeader(path) ? MEDIAPLAYER_ERROR.NONE : MEDIAPLAYER_ERROR.UNSUPPORTED_FORMAT;
        }
        catch (Exception)
        {
            error = MEDIAPLAYER_ERROR.UNREADABLE_FILE;
        }
        if (error == MEDIAPLAYER_ERROR.NONE)
        {
            state = MEDIAPLAYER_STATE.READY;
            return;
        }
        width = height = 0;
        length = 0f;
        state = MEDIAPLAYER_STATE.ERROR;
        OnVideoError?.Invoke(error, MEDIAPLAYER_ERROR.NONE);
    }

    public void Play()
    {
        if (!Loaded)
            return;
        if (state == MEDIAPLAYER_STATE.END)
            position = 0f;
        state = MEDIAPLAYER_STATE.PLAYING;
    }

    public void Pause()
    {
        if (Loaded)
            state = MEDIAPLAYER_STATE.PAUSED;
    }

    public void Stop()
    {
        if (!Loaded)
            return;
        position = 0f;
        state = MEDIAPLAYER_STATE.STOPPED;
    }

    public void UnLoad()
    {
        state = MEDIAPLAYER_STATE.NOT_READY;
        width = height = 0;
        length = position = 0f;
    }

    public MEDIAPLAYER_STATE GetCurrentState()
    {
        return state;
    }

    public float GetSeekBarValue()
    {
        return length > 0f ? position / length : 0f;
    }

    public void SetSeekBarValue(float value)
    {
        position = System.Math.Clamp(value, 0f, 1f) * length;
    }

    public int GetVideoWidth()
    {
        return width;
    }

    public int GetVideoHeight()
    {
        return height;
    }

    private void Update()
    {
        if (state != MEDIAPLAYER_STATE.PLAYING)
            return;
        position += Time.deltaTime;
        if (position >= length)
        {
            position = length;
            state = MEDIAPLAYER_STATE.END;
        }
    }

    // ISO-BMFF: moov/mvhd gives timescale and duration, the first moov/trak/tkhd with a non-zero
    // width gives width and height (16.16 fixed point). False when there is no moov/mvhd.
    private bool ReadHeader(string path)
    {
        bool found = false;
        using (FileStream f = File.OpenRead(path))
        {
            foreach (var moov in Boxes(f, 0, f.Length))
            {
                if (moov.type != "moov")
                    continue;
                foreach (var box in Boxes(f, moov.start, moov.end))
                {
                    if (box.type == "mvhd")
                    {
                        byte[] p = Payload(f, box.start, box.end, 32);
                        bool v1 = p.Length > 0 && p[0] == 1;
                        if (p.Length < (v1 ? 32 : 20))
                            return false;
                        ulong scale = BE(p, v1 ? 20 : 12, 4), duration = BE(p, v1 ? 24 : 16, v1 ? 8 : 4);
                        length = scale > 0 ? (float)((double)duration / scale) : 0f;
                        found = true;
                    }
                    else if (box.type == "trak" && width == 0)
                    {
                        foreach (var tkhd in Boxes(f, box.start, box.end))
                        {
                            if (tkhd.type != "tkhd")
                                continue;
                            byte[] p = Payload(f, tkhd.start, tkhd.end, 96);
                            int at = p.Length > 0 && p[0] == 1 ? 88 : 76;
                            if (p.Length >= at + 8)
                            {
                                width = (int)(BE(p, at, 4) >> 16);
                                height = (int)(BE(p, at + 4, 4) >> 16);
                            }
                        }
                    }
                }
                return found;
            }
        }
        return false;
    }

    private static IEnumerable<(string type, long start, long end)> Boxes(Stream s, long pos, long end)
    {
        byte[] h = new byte[16];
        while (end - pos >= 8)
        {
            s.Position = pos;
            s.ReadExactly(h, 0, 8);
            long size = (long)BE(h, 0, 4);
            int header = 8;
            if (size == 1 && end - pos >= 16)
            {
                s.ReadExactly(h, 8, 8);
                size = (long)BE(h, 8, 8);
                header = 16;
            }
            else if (size == 0)
                size = end - pos;
            if (size < header || size > end - pos)
                yield break;
            yield return (Encoding.ASCII.GetString(h, 4, 4), pos + header, pos + size);
            pos += size;
        }
    }

    private static byte[] Payload(Stream s, long start, long end, int max)
    {
        byte[] b = new byte[System.Math.Min(end - start, max)];
        s.Position = start;
        s.ReadExactly(b, 0, b.Length);
        return b;
    }

    private static ulong BE(byte[] b, int at, int count)
    {
        ulong v = 0;
        for (int i = 0; i < count; i++)
            v = v << 8 | b[at + i];
        return v;
    }
}
