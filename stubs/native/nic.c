/* Stand-in for HPCDXTestsNIC.dll, the native NIC ROM and wireless test library, which drives
 * network hardware that isn't here and sends nothing to the network. The ROM test checks the MAC
 * address against the expression (an extended regular expression, case-insensitive); the wireless
 * test runs stress_runtime milliseconds (the module test half a second) with progress and makes up
 * its ping counts from its input: a ping a second, each answered when the target is an address. */
#include "standin.h"

#include <arpa/inet.h>
#include <regex.h>
#include <stdio.h>
#include <string.h>

static int log_severity;

void SetLogSeverity(int severityLevel)
{
    log_severity = severityLevel;
}

static const wchar16 *rom_answer(int code, const char *message, const char *state, int progress)
{
    char escaped[1024], text[2048];
    snprintf(text, sizeof text, "{\"returnCode\":%d,\"returnMessage\":\"%s\",\"state\":\"%s\",\"progress\":%d}",
             code, json_escape(message, escaped, sizeof escaped), state, progress);
    return standin_answer(text);
}

const wchar16 *NativeROMTestFunc(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    const char *json = standin_utf8(jsonInput);
    char mac[128], expression[512], message[1024];
    regex_t pattern;
    int matches;
    json_string(json, "MACAddress", mac, sizeof mac, "");
    json_string(json, "MACAddressExpression", expression, sizeof expression, "");
    if (standin_run(0.3, 0, 100, progress, cancel))
    {
        return rom_answer(777995800, "The ROM test was cancelled.", "CANCELLED", 0);
    }
    if (regcomp(&pattern, expression, REG_EXTENDED | REG_ICASE | REG_NOSUB) != 0)
    {
        snprintf(message, sizeof message, "'%s' is not a valid expression.", expression);
        return rom_answer(777995717, message, "ERROR", 100);
    }
    matches = regexec(&pattern, mac, 0, NULL, 0) == 0;
    regfree(&pattern);
    snprintf(message, sizeof message, "MAC address '%s' %s '%s'.", mac, matches ? "matches" : "does not match", expression);
    return matches ? rom_answer(277995714, message, "COMPLETE", 100) : rom_answer(777995714, message, "ERROR", 100);
}

const wchar16 *NativeWirelessTestFunc(const wchar16 *jsonInput, progress_callback progress, const volatile uint8_t *cancel)
{
    const char *json = standin_utf8(jsonInput);
    char mode[64], ap[256], target[256], escaped_ap[512], escaped_target[512], text[4096];
    unsigned char address[16];
    json_string(json, "mode", mode, sizeof mode, "stresstest");
    json_string(json, "ap_name", ap, sizeof ap, "");
    json_string(json, "ping_target", target, sizeof target, "");
    int stress = strcmp(mode, "moduletest") != 0;
    double milliseconds = stress ? json_number(json, "stress_runtime", 30000) : 500;
    double timeout = json_number(json, "ping_timeout", 5000);
    int reachable = inet_pton(AF_INET, target, address) == 1 || inet_pton(AF_INET6, target, address) == 1;
    int total = milliseconds < 1000 ? 1 : (int)(milliseconds / 1000);
    int cancelled = standin_run(milliseconds / 1000.0, 0, 100, progress, cancel);
    int successful = cancelled || !reachable || timeout <= 0 ? 0 : total;
    int code = stress ? 277995726 : 277995720;
    const char *state = "COMPLETE", *message = stress ? "Wireless stress test passed." : "Wireless module test passed.";
    if (cancelled)
    {
        code = 777995800, state = "CANCELLED", message = "The wireless test was cancelled.";
    }
    else if (ap[0] == 0)
    {
        code = 777990170, state = "ERROR", message = "No access point to connect to.";
    }
    else if (successful < total)
    {
        code = 777995686, state = "ERROR", message = "Pings to the target failed.";
    }
    json_escape(ap, escaped_ap, sizeof escaped_ap);
    json_escape(target, escaped_target, sizeof escaped_target);
    snprintf(text, sizeof text, "{\"returnCode\":%d,\"message\":\"%s\",\"state\":\"%s\",\"progress\":%d,\"nicData\":{"
             "\"SuccessfulPings\":%d,\"FailedPings\":%d,\"TotalPings\":%d,\"ConnectionStatus\":\"%s%s\","
             "\"InterfaceDescription\":\"Stand-in wireless adapter, pinging %s\",\"IRQNumber\":0}}",
             code, message, state, cancelled ? 0 : 100, successful, total - successful, total,
             ap[0] ? "Connected to " : "Disconnected", escaped_ap, escaped_target);
    return standin_answer(text);
}
