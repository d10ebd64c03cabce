/* Helpers shared by the native stand-ins: UTF-16 JSON in and out, reading a key of the input,
 * progress through the caller's callback and the caller's cancel byte. */
#ifndef STANDIN_H
#define STANDIN_H

#include <stddef.h>
#include <stdint.h>

typedef uint16_t wchar16;
typedef void (*progress_callback)(int progress);

/* The input as UTF-8, in a buffer of the calling thread, valid until the thread's next call. */
const char *standin_utf8(const wchar16 *text);

/* The answer as UTF-16, in a buffer of the calling thread, which the caller copies. */
const wchar16 *standin_answer(const char *utf8);

/* The number, or the string holding a number, under key anywhere in json; fallback when absent. */
double json_number(const char *json, const char *key, double fallback);

/* The string under key, unescaped into out (size bytes); fallback when absent. */
const char *json_string(const char *json, const char *key, char *out, size_t size, const char *fallback);

/* Whether the value under key is true (or a nonzero number); fallback when absent. */
int json_bool(const char *json, const char *key, int fallback);

/* Whether the key is in json at all. */
int json_has(const char *json, const char *key);

/* Escapes text for a JSON string into out. */
const char *json_escape(const char *text, char *out, size_t size);

/* Whether the caller's cancel byte is set. */
int standin_cancelled(const volatile uint8_t *cancel);

/* Waits seconds in steps, reporting progress from first to last percent; 0 when done, 1 when
 * the cancel byte was set on the way. */
int standin_run(double seconds, int first, int last, progress_callback progress, const volatile uint8_t *cancel);

/* Sleeps the given milliseconds. */
void standin_sleep_ms(int ms);

#endif
