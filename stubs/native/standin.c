/* Helpers shared by the native stand-ins; see standin.h. */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static _Thread_local char utf8_buffer[65536];
static _Thread_local wchar16 utf16_buffer[65536];

const char *standin_utf8(const wchar16 *text)
{
    size_t n = 0;
    for (size_t i = 0; text != NULL && text[i] != 0 && n + 4 < sizeof utf8_buffer; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            utf8_buffer[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            utf8_buffer[n++] = (char)(0xC0 | (c >> 6));
            utf8_buffer[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            utf8_buffer[n++] = (char)(0xE0 | (c >> 12));
            utf8_buffer[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8_buffer[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            utf8_buffer[n++] = (char)(0xF0 | (c >> 18));
            utf8_buffer[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            utf8_buffer[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8_buffer[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8_buffer[n] = 0;
    return utf8_buffer;
}

const wchar16 *standin_answer(const char *utf8)
{
    const unsigned char *s = (const unsigned char *)utf8;
    size_t n = 0;
    while (*s && n + 2 < sizeof utf16_buffer / sizeof utf16_buffer[0])
    {
        uint32_t c = *s++;
        if (c >= 0xF0)
        {
            c = ((c & 0x07) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F);
            s += 3;
        }
        else if (c >= 0xE0)
        {
            c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F);
            s += 2;
        }
        else if (c >= 0xC0)
        {
            c = ((c & 0x1F) << 6) | (s[0] & 0x3F);
            s += 1;
        }
        if (c >= 0x10000)
        {
            c -= 0x10000;
            utf16_buffer[n++] = (wchar16)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        utf16_buffer[n++] = (wchar16)c;
    }
    utf16_buffer[n] = 0;
    return utf16_buffer;
}

/* Points after the colon that follows "key", or NULL. */
static const char *find_value(const char *json, const char *key)
{
    size_t length = strlen(key);
    for (const char *p = json; p != NULL && (p = strchr(p, '"')) != NULL; p++)
    {
        if (strncmp(p + 1, key, length) == 0 && p[length + 1] == '"')
        {
            const char *q = p + length + 2;
            while (*q == ' ' || *q == '\t' || *q == '\n' || *q == '\r')
            {
                q++;
            }
            if (*q == ':')
            {
                q++;
                while (*q == ' ' || *q == '\t' || *q == '\n' || *q == '\r')
                {
                    q++;
                }
                return q;
            }
        }
    }
    return NULL;
}

int json_has(const char *json, const char *key)
{
    return find_value(json, key) != NULL;
}

int json_bool(const char *json, const char *key, int fallback)
{
    const char *value = find_value(json, key);
    if (value == NULL)
    {
        return fallback;
    }
    return strncmp(value, "true", 4) == 0 || json_number(json, key, 0) != 0;
}

double json_number(const char *json, const char *key, double fallback)
{
    const char *value = find_value(json, key);
    char *end;
    double number;
    if (value == NULL)
    {
        return fallback;
    }
    if (*value == '"')
    {
        value++;
    }
    number = strtod(value, &end);
    return end == value ? fallback : number;
}

const char *json_string(const char *json, const char *key, char *out, size_t size, const char *fallback)
{
    const char *value = find_value(json, key);
    size_t n = 0;
    if (value == NULL || *value != '"')
    {
        snprintf(out, size, "%s", fallback);
        return out;
    }
    for (value++; *value && *value != '"' && n + 1 < size; value++)
    {
        if (*value == '\\' && value[1])
        {
            value++;
            switch (*value)
            {
            case 'n': out[n++] = '\n'; break;
            case 't': out[n++] = '\t'; break;
            case 'r': out[n++] = '\r'; break;
            case 'u':
            {
                unsigned code = 0;
                sscanf(value + 1, "%4x", &code);
                value += 4;
                out[n++] = code < 0x80 ? (char)code : '?';
                break;
            }
            default: out[n++] = *value; break;
            }
        }
        else
        {
            out[n++] = *value;
        }
    }
    out[n] = 0;
    return out;
}

const char *json_escape(const char *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 7 < size; text++)
    {
        unsigned char c = (unsigned char)*text;
        if (c == '"' || c == '\\')
        {
            out[n++] = '\\';
            out[n++] = (char)c;
        }
        else if (c < 0x20)
        {
            n += (size_t)snprintf(out + n, size - n, "\\u%04x", c);
        }
        else
        {
            out[n++] = (char)c;
        }
    }
    out[n] = 0;
    return out;
}

int standin_cancelled(const volatile uint8_t *cancel)
{
    return cancel != NULL && *cancel != 0;
}

void standin_sleep_ms(int ms)
{
    struct timespec wait = {ms / 1000, (long)(ms % 1000) * 1000000L};
    nanosleep(&wait, NULL);
}

static double now_seconds(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (double)t.tv_sec + (double)t.tv_nsec / 1e9;
}

int standin_run(double seconds, int first, int last, progress_callback progress, const volatile uint8_t *cancel)
{
    double start = now_seconds();
    int reported = -1;
    for (;;)
    {
        double done = seconds <= 0 ? 1.0 : (now_seconds() - start) / seconds;
        int percent = first + (int)((last - first) * (done > 1.0 ? 1.0 : done));
        if (standin_cancelled(cancel))
        {
            return 1;
        }
        if (percent != reported && progress != NULL)
        {
            progress(percent);
            reported = percent;
        }
        if (done >= 1.0)
        {
            return 0;
        }
        standin_sleep_ms(50);
    }
}
