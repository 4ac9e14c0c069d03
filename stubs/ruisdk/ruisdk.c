/*
 * Stand-in for the native analytics library that src/RUISDK.cs loads at run time; the real
 * library can't be had here. It exports the functions the wrapper's Linux loader binds, keeps
 * all state in the instance, and uses a local folder (a file:// serverURL) for the server: each
 * sync appends a batch to <folder>/<clientID>.log, reach-out messages are read from
 * <folder>/reachout.txt, and the licence server refuses every key.
 * What each call does is written down in native-stand-in.md beside the project.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum {
    RUI_RESULT_SUCCESS = 0,
    RUI_RESULT_INVALID_PARAMETER = -1,
    RUI_RESULT_INVALID_STATE = -2,
    RUI_RESULT_INVALID_SESSION = -3,
    RUI_RESULT_NO_REACHOUT = -4,
    RUI_RESULT_CONNECTION_FAILED = -5,
    RUI_RESULT_OPTED_OUT = -6
};

enum { RUI_STATE_CREATED, RUI_STATE_CONFIGURED, RUI_STATE_RUNNING, RUI_STATE_STOPPED };

typedef void (*ReachOutHandler)(void *arg, const char *width, const char *height, int position, const char *message);
typedef void (*ReachOutCloser)(void *arg);
typedef int (*ReachOutGetReadyForNext)(void *arg);

typedef struct { const char *name; const char *value; } RUINameValuePair;
typedef struct { const char *className, *methodName, *exceptionMessage, *stackTrace; } RUIExceptionEvent;

/* A growable list of owned strings. */
typedef struct { char **items; size_t count; } List;

typedef struct {
    unsigned shimTypeID;
    int registerDefaultGraphicalReachOutHandler;
    int state;
    char *configFile, *productID, *appName, *serverURL, *clientID;
    int protocol, multiSessionEnabled, reachOutOnAutoSync, optedOut;
    char *proxyAddress;
    unsigned short proxyPort;
    char *productEdition, *productLanguage, *productVersion, *productBuildNum;
    unsigned *propertyIDs;
    List propertyValues, sessions, records;
    /* Each message is "type\0width\0height\0position\0message". */
    List messages;
    ReachOutHandler handler;
    ReachOutCloser closer;
    ReachOutGetReadyForNext getReadyForNext;
    void *arg;
} RUIInstance;

static void list_add(List *list, char *item)
{
    list->items = realloc(list->items, (list->count + 1) * sizeof *list->items);
    list->items[list->count++] = item;
}

/* Removes item i from the list and hands it to the caller. */
static char *list_take(List *list, size_t i)
{
    char *item = list->items[i];
    list->count--;
    memmove(&list->items[i], &list->items[i + 1], (list->count - i) * sizeof *list->items);
    return item;
}

static size_t list_find(const List *list, const char *item)
{
    size_t i;
    for (i = 0; i < list->count && strcmp(list->items[i], item) != 0; i++)
        ;
    return i;
}

static void list_clear(List *list)
{
    while (list->count > 0)
        free(list->items[--list->count]);
}

static int empty(const char *s)
{
    return s == NULL || *s == '\0';
}

static void set_string(char **slot, const char *value)
{
    free(*slot);
    *slot = strdup(value);
}

static int is_folder(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* A new string, formatted as printf does. */
static char *format(const char *pattern, ...)
{
    va_list args;
    int size;
    char *text;
    va_start(args, pattern);
    size = vsnprintf(NULL, 0, pattern, args) + 1;
    va_end(args);
    text = malloc(size);
    va_start(args, pattern);
    vsnprintf(text, size, pattern, args);
    va_end(args);
    return text;
}

/* The folder a file:// serverURL names, or NULL when that server can't be reached. */
static const char *server_folder(const RUIInstance *r)
{
    if (strncmp(r->serverURL, "file://", 7) != 0 || !is_folder(r->serverURL + 7))
        return NULL;
    return r->serverURL + 7;
}

/* Joins the fields with tabs; a tab or newline inside a field is written as a space. */
static char *join(const char **fields, size_t n)
{
    size_t i, size = n;
    char *line, *p;
    const char *c;
    for (i = 0; i < n; i++)
        size += fields[i] ? strlen(fields[i]) : 0;
    line = p = malloc(size);
    for (i = 0; i < n; i++) {
        if (i > 0)
            *p++ = '\t';
        for (c = fields[i]; c && *c; c++)
            *p++ = (*c == '\t' || *c == '\n') ? ' ' : *c;
    }
    *p = '\0';
    return line;
}

static void write_line(FILE *f, const char **fields, size_t n)
{
    char *line = join(fields, n);
    fprintf(f, "%s\n", line);
    free(line);
}

/* Queues one record for the next sync; after opt-out nothing is queued. */
static void queue(RUIInstance *r, const char **fields, size_t n)
{
    if (!r->optedOut)
        list_add(&r->records, join(fields, n));
}

static int is_open(const RUIInstance *r, const char *sessionID)
{
    return list_find(&r->sessions, sessionID) < r->sessions.count;
}

/* Whether a call may use this session ID: an open one with multi-session, else none. */
static int check_session(const RUIInstance *r, const char *sessionID)
{
    if (r->multiSessionEnabled ? !is_open(r, sessionID) : !empty(sessionID))
        return RUI_RESULT_INVALID_SESSION;
    return RUI_RESULT_SUCCESS;
}

/* What every tracking call needs first: a running instance that has not opted out. */
static int check_running(const RUIInstance *r)
{
    if (r->state != RUI_STATE_RUNNING)
        return RUI_RESULT_INVALID_STATE;
    return r->optedOut ? RUI_RESULT_OPTED_OUT : RUI_RESULT_SUCCESS;
}

static int check_tracking(const RUIInstance *r, const char *sessionID)
{
    int result = check_running(r);
    return result != RUI_RESULT_SUCCESS ? result : check_session(r, sessionID);
}

static char *message_field(char *message, int i)
{
    while (i-- > 0)
        message += strlen(message) + 1;
    return message;
}

/* Moves the lines of <server folder>/reachout.txt into the queue and removes the file. */
static void fetch_reach_out(RUIInstance *r, const char *folder)
{
    char *path = format("%s/reachout.txt", folder), *line = NULL, *p;
    size_t capacity = 0;
    int tabs;
    FILE *f = fopen(path, "r");
    if (f != NULL) {
        while (getline(&line, &capacity, f) > 0) {
            line[strcspn(line, "\r\n")] = '\0';
            for (p = line, tabs = 0; tabs < 4 && (p = strchr(p, '\t')) != NULL; tabs++)
                *p++ = '\0';
            if (tabs == 4) {
                list_add(&r->messages, line);
                line = NULL;
                capacity = 0;
            }
        }
        free(line);
        fclose(f);
        remove(path);
    }
    free(path);
}

/* Hands the queued messages to the registered handler while it is ready for the next. */
static void deliver_reach_out(RUIInstance *r)
{
    char *message;
    while (r->handler != NULL && r->messages.count > 0 && r->getReadyForNext(r->arg)) {
        message = list_take(&r->messages, 0);
        r->handler(r->arg, message_field(message, 1), message_field(message, 2),
                   atoi(message_field(message, 3)), message_field(message, 4));
        free(message);
        r->closer(r->arg);
    }
}

/* Appends one batch to <server folder>/<clientID>.log and empties the queue. */
static int sync_now(RUIInstance *r, int getReachOut)
{
    const char *folder = server_folder(r);
    char *path, *proxy, field[16];
    size_t i;
    FILE *f;
    if (folder == NULL)
        return RUI_RESULT_CONNECTION_FAILED;
    path = format("%s/%s.log", folder, r->clientID);
    f = fopen(path, "a");
    free(path);
    if (f == NULL)
        return RUI_RESULT_CONNECTION_FAILED;
    write_line(f, (const char *[]){"sync", r->productID, r->appName}, 3);
    write_line(f, (const char *[]){"product", r->productEdition, r->productLanguage, r->productVersion, r->productBuildNum}, 5);
    if (r->proxyAddress != NULL) {
        proxy = format("%s:%u", r->proxyAddress, (unsigned)r->proxyPort);
        write_line(f, (const char *[]){"proxy", proxy}, 2);
        free(proxy);
    }
    for (i = 0; i < r->propertyValues.count; i++) {
        snprintf(field, sizeof field, "%u", r->propertyIDs[i]);
        write_line(f, (const char *[]){"property", field, r->propertyValues.items[i]}, 3);
    }
    if (r->optedOut)
        fputs("optout\n", f);
    for (i = 0; i < r->records.count; i++)
        fprintf(f, "%s\n", r->records.items[i]);
    fclose(f);
    list_clear(&r->records);
    if (getReachOut) {
        fetch_reach_out(r, folder);
        deliver_reach_out(r);
    }
    return RUI_RESULT_SUCCESS;
}

/* Takes the first queued message (of the expected type unless anyType is set). */
static int take_reach_out(RUIInstance *r, char **message, int *messageCount, int *messageType,
                          int anyType, int messageTypeExpected)
{
    size_t i, first = 0;
    int count = 0;
    char *taken;
    *message = NULL;
    *messageCount = 0;
    *messageType = 0;
    if (r->state != RUI_STATE_RUNNING)
        return RUI_RESULT_INVALID_STATE;
    for (i = 0; i < r->messages.count; i++) {
        if ((anyType || atoi(r->messages.items[i]) == messageTypeExpected) && count++ == 0)
            first = i;
    }
    if (count == 0)
        return RUI_RESULT_NO_REACHOUT;
    taken = list_take(&r->messages, first);
    *message = strdup(message_field(taken, 4));
    *messageCount = count;
    *messageType = atoi(taken);
    free(taken);
    return RUI_RESULT_SUCCESS;
}

/* The licence server stand-in: it knows no key and allows none. */
static int license_reply(const RUIInstance *r, const char *key, int **licenseArray)
{
    static const int refused[5] = {-1, -1, -1, -1, 0};
    if (empty(key))
        return RUI_RESULT_INVALID_PARAMETER;
    if (server_folder(r) == NULL)
        return RUI_RESULT_CONNECTION_FAILED;
    *licenseArray = malloc(sizeof refused);
    memcpy(*licenseArray, refused, sizeof refused);
    return RUI_RESULT_SUCCESS;
}

static int set_setting(RUIInstance *r, char **slot, const char *value)
{
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    set_string(slot, value);
    return RUI_RESULT_SUCCESS;
}

RUIInstance *ruiCreateInstance(unsigned shimTypeID, int registerDefaultGraphicalReachOutHandler)
{
    RUIInstance *r = calloc(1, sizeof *r);
    r->shimTypeID = shimTypeID;
    r->registerDefaultGraphicalReachOutHandler = registerDefaultGraphicalReachOutHandler;
    r->state = RUI_STATE_CREATED;
    return r;
}

int ruiDestroyInstance(RUIInstance *r)
{
    char **strings[] = {&r->configFile, &r->productID, &r->appName, &r->serverURL, &r->clientID,
                        &r->proxyAddress, &r->productEdition, &r->productLanguage, &r->productVersion,
                        &r->productBuildNum};
    List *lists[] = {&r->propertyValues, &r->sessions, &r->records, &r->messages};
    size_t i;
    for (i = 0; i < sizeof strings / sizeof *strings; i++)
        free(*strings[i]);
    free(r->propertyIDs);
    for (i = 0; i < sizeof lists / sizeof *lists; i++) {
        list_clear(lists[i]);
        free(lists[i]->items);
    }
    free(r);
    return RUI_RESULT_SUCCESS;
}

int ruiFree(void *p)
{
    free(p);
    return RUI_RESULT_SUCCESS;
}

int ruiGetSDKVersion(RUIInstance *r, char **sdkVersion)
{
    (void)r;
    *sdkVersion = strdup("5.6.0");
    return RUI_RESULT_SUCCESS;
}

int ruiGetState(RUIInstance *r)
{
    return r->state;
}

int ruiGetClientID(RUIInstance *r, char **clientID)
{
    *clientID = NULL;
    if (r->state == RUI_STATE_CREATED || r->clientID == NULL)
        return RUI_RESULT_INVALID_STATE;
    *clientID = strdup(r->clientID);
    return RUI_RESULT_SUCCESS;
}

int ruiCreateConfig(RUIInstance *r, const char *configFilePath, const char *productID, const char *appName,
                    const char *serverURL, int protocol, const char *aesKeyHex, int multiSessionEnabled,
                    int reachOutOnAutoSync)
{
    char *line = NULL;
    size_t capacity = 0;
    FILE *f;
    if (r->state != RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    if (empty(configFilePath) || empty(productID) || empty(appName) || empty(serverURL) ||
        !is_folder(configFilePath) || aesKeyHex == NULL || strlen(aesKeyHex) != 32 ||
        strspn(aesKeyHex, "0123456789abcdefABCDEF") != 32)
        return RUI_RESULT_INVALID_PARAMETER;
    set_string(&r->productID, productID);
    set_string(&r->appName, appName);
    set_string(&r->serverURL, serverURL);
    r->protocol = protocol;
    r->multiSessionEnabled = multiSessionEnabled;
    r->reachOutOnAutoSync = reachOutOnAutoSync;
    r->configFile = format("%s/%s.cfg", configFilePath, productID);
    f = fopen(r->configFile, "r");
    if (f != NULL) {
        if (getline(&line, &capacity, f) > 0) {
            line[strcspn(line, "\r\n")] = '\0';
            if (!empty(line))
                set_string(&r->clientID, line);
        }
        free(line);
        fclose(f);
    }
    r->state = RUI_STATE_CONFIGURED;
    return RUI_RESULT_SUCCESS;
}

int ruiSetProxy(RUIInstance *r, const char *address, unsigned short port, const char *username,
                const char *password)
{
    (void)username;
    (void)password;
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    if (!empty(address) && port == 0)
        return RUI_RESULT_INVALID_PARAMETER;
    free(r->proxyAddress);
    r->proxyAddress = empty(address) ? NULL : strdup(address);
    r->proxyPort = port;
    return RUI_RESULT_SUCCESS;
}

int ruiSetReachOutOnAutoSync(RUIInstance *r, int reachOutOnAutoSyncSetting)
{
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    r->reachOutOnAutoSync = reachOutOnAutoSyncSetting;
    return RUI_RESULT_SUCCESS;
}

int ruiSetProductData(RUIInstance *r, const char *productEdition, const char *productLanguage,
                      const char *productVersion, const char *productBuildNum)
{
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    set_string(&r->productEdition, productEdition);
    set_string(&r->productLanguage, productLanguage);
    set_string(&r->productVersion, productVersion);
    set_string(&r->productBuildNum, productBuildNum);
    return RUI_RESULT_SUCCESS;
}

int ruiSetProductEdition(RUIInstance *r, const char *productEdition)
{
    return set_setting(r, &r->productEdition, productEdition);
}

int ruiSetProductLanguage(RUIInstance *r, const char *productLanguage)
{
    return set_setting(r, &r->productLanguage, productLanguage);
}

int ruiSetProductVersion(RUIInstance *r, const char *productVersion)
{
    return set_setting(r, &r->productVersion, productVersion);
}

int ruiSetProductBuildNumber(RUIInstance *r, const char *productBuildNum)
{
    return set_setting(r, &r->productBuildNum, productBuildNum);
}

int ruiSetCustomProperty(RUIInstance *r, unsigned customPropertyID, const char *customValue)
{
    size_t i;
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    for (i = 0; i < r->propertyValues.count && r->propertyIDs[i] != customPropertyID; i++)
        ;
    if (i == r->propertyValues.count) {
        r->propertyIDs = realloc(r->propertyIDs, (i + 1) * sizeof *r->propertyIDs);
        r->propertyIDs[i] = customPropertyID;
        list_add(&r->propertyValues, NULL);
    }
    set_string(&r->propertyValues.items[i], customValue);
    return RUI_RESULT_SUCCESS;
}

int ruiSetReachOutHandler(RUIInstance *r, ReachOutHandler handler, ReachOutCloser closer,
                          ReachOutGetReadyForNext getReadyForNext, void *arg)
{
    r->handler = handler;
    r->closer = closer;
    r->getReadyForNext = getReadyForNext;
    r->arg = arg;
    return RUI_RESULT_SUCCESS;
}

int ruiStartSDK(RUIInstance *r)
{
    unsigned char bytes[8];
    char clientID[17];
    size_t i;
    FILE *f;
    if (r->state != RUI_STATE_CONFIGURED)
        return RUI_RESULT_INVALID_STATE;
    if (r->clientID == NULL) {
        f = fopen("/dev/urandom", "rb");
        if (f == NULL || fread(bytes, 1, sizeof bytes, f) != sizeof bytes) {
            if (f != NULL)
                fclose(f);
            return RUI_RESULT_INVALID_STATE;
        }
        fclose(f);
        for (i = 0; i < sizeof bytes; i++)
            snprintf(clientID + 2 * i, 3, "%02x", bytes[i]);
        set_string(&r->clientID, clientID);
        f = fopen(r->configFile, "w");
        if (f != NULL) {
            fprintf(f, "%s\n", clientID);
            fclose(f);
        }
    }
    r->state = RUI_STATE_RUNNING;
    sync_now(r, r->reachOutOnAutoSync);
    return RUI_RESULT_SUCCESS;
}

int ruiStopSDK(RUIInstance *r, int doSync)
{
    int result = RUI_RESULT_SUCCESS;
    if (r->state != RUI_STATE_RUNNING)
        return RUI_RESULT_INVALID_STATE;
    if (doSync)
        result = sync_now(r, 0);
    r->state = RUI_STATE_STOPPED;
    return result;
}

int ruiSync(RUIInstance *r, int getReachOut)
{
    if (r->state != RUI_STATE_RUNNING)
        return RUI_RESULT_INVALID_STATE;
    return sync_now(r, getReachOut);
}

int ruiStartSession(RUIInstance *r, const char *sessionID)
{
    int result = check_running(r);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (!r->multiSessionEnabled)
        return RUI_RESULT_INVALID_SESSION;
    if (empty(sessionID))
        return RUI_RESULT_INVALID_PARAMETER;
    if (is_open(r, sessionID))
        return RUI_RESULT_INVALID_SESSION;
    list_add(&r->sessions, strdup(sessionID));
    queue(r, (const char *[]){"session-start", sessionID}, 2);
    return RUI_RESULT_SUCCESS;
}

int ruiStopSession(RUIInstance *r, const char *sessionID)
{
    size_t i = list_find(&r->sessions, sessionID);
    int result = check_running(r);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (i == r->sessions.count)
        return RUI_RESULT_INVALID_SESSION;
    free(list_take(&r->sessions, i));
    queue(r, (const char *[]){"session-stop", sessionID}, 2);
    return RUI_RESULT_SUCCESS;
}

int ruiTrackEvent(RUIInstance *r, const char *eventCategory, const char *eventName, const char *sessionID)
{
    int result = check_tracking(r, sessionID);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (empty(eventName))
        return RUI_RESULT_INVALID_PARAMETER;
    queue(r, (const char *[]){"event", sessionID, eventCategory, eventName}, 4);
    return RUI_RESULT_SUCCESS;
}

int ruiTrackEventNumeric(RUIInstance *r, const char *eventCategory, const char *eventName, double customValue,
                         const char *sessionID)
{
    char value[32];
    int result = check_tracking(r, sessionID);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (empty(eventName))
        return RUI_RESULT_INVALID_PARAMETER;
    snprintf(value, sizeof value, "%g", customValue);
    queue(r, (const char *[]){"numeric", sessionID, eventCategory, eventName, value}, 5);
    return RUI_RESULT_SUCCESS;
}

int ruiTrackEventText(RUIInstance *r, const char *eventCategory, const char *eventName, const char *customValue,
                      const char *sessionID)
{
    int result = check_tracking(r, sessionID);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (empty(eventName))
        return RUI_RESULT_INVALID_PARAMETER;
    queue(r, (const char *[]){"text", sessionID, eventCategory, eventName, customValue}, 5);
    return RUI_RESULT_SUCCESS;
}

int ruiTrackEventCustom(RUIInstance *r, const char *eventCategory, const char *eventName,
                        const RUINameValuePair *customValues, unsigned numValues, const char *sessionID)
{
    const char **fields;
    size_t i;
    int result = check_tracking(r, sessionID);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (empty(eventName))
        return RUI_RESULT_INVALID_PARAMETER;
    for (i = 0; i < numValues; i++)
        if (empty(customValues[i].name))
            return RUI_RESULT_INVALID_PARAMETER;
    fields = malloc((4 + numValues) * sizeof *fields);
    fields[0] = "custom";
    fields[1] = sessionID;
    fields[2] = eventCategory;
    fields[3] = eventName;
    for (i = 0; i < numValues; i++)
        fields[4 + i] = format("%s=%s", customValues[i].name, customValues[i].value);
    queue(r, fields, 4 + numValues);
    for (i = 0; i < numValues; i++)
        free((char *)fields[4 + i]);
    free(fields);
    return RUI_RESULT_SUCCESS;
}

int ruiTrackException(RUIInstance *r, RUIExceptionEvent exceptionData, const char *sessionID)
{
    int result = check_tracking(r, sessionID);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    if (empty(exceptionData.className))
        return RUI_RESULT_INVALID_PARAMETER;
    queue(r, (const char *[]){"exception", sessionID, exceptionData.className, exceptionData.methodName,
                              exceptionData.exceptionMessage, exceptionData.stackTrace}, 6);
    return RUI_RESULT_SUCCESS;
}

int ruiSetLicenseData(RUIInstance *r, int keyType, int keyExpired, int keyActivated, int keyBlocked,
                      int keyAllowed, const char *sessionID)
{
    int values[5] = {keyType, keyExpired, keyActivated, keyBlocked, keyAllowed}, i;
    char text[5][12];
    int result = check_tracking(r, sessionID);
    if (result != RUI_RESULT_SUCCESS)
        return result;
    for (i = 0; i < 5; i++) {
        if (i > 0 && (values[i] < -1 || values[i] > 1))
            return RUI_RESULT_INVALID_PARAMETER;
        snprintf(text[i], sizeof text[i], "%d", values[i]);
    }
    queue(r, (const char *[]){"license", sessionID, text[0], text[1], text[2], text[3], text[4]}, 7);
    return RUI_RESULT_SUCCESS;
}

int ruiTestConnection(RUIInstance *r)
{
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    return server_folder(r) != NULL ? RUI_RESULT_SUCCESS : RUI_RESULT_CONNECTION_FAILED;
}

int ruiOptOut(RUIInstance *r)
{
    if (r->state == RUI_STATE_CREATED)
        return RUI_RESULT_INVALID_STATE;
    r->optedOut = 1;
    list_clear(&r->records);
    return RUI_RESULT_SUCCESS;
}

int ruiCheckForReachOut(RUIInstance *r, char **message, int *messageCount, int *messageType)
{
    return take_reach_out(r, message, messageCount, messageType, 1, 0);
}

int ruiCheckForReachOutOfType(RUIInstance *r, char **message, int *messageCount, int messageTypeExpected)
{
    int messageType;
    return take_reach_out(r, message, messageCount, &messageType, 0, messageTypeExpected);
}

int ruiCheckLicenseKey(RUIInstance *r, const char *licenseKey, int **licenseArray)
{
    *licenseArray = NULL;
    if (r->state != RUI_STATE_RUNNING)
        return RUI_RESULT_INVALID_STATE;
    return license_reply(r, licenseKey, licenseArray);
}

int ruiSetLicenseKey(RUIInstance *r, const char *newKey, int **licenseArray, const char *sessionID)
{
    int result;
    *licenseArray = NULL;
    if (r->state != RUI_STATE_RUNNING)
        return RUI_RESULT_INVALID_STATE;
    result = check_session(r, sessionID);
    if (result == RUI_RESULT_SUCCESS)
        result = license_reply(r, newKey, licenseArray);
    if (result == RUI_RESULT_SUCCESS)
        queue(r, (const char *[]){"licensekey", sessionID, newKey}, 3);
    return result;
}
