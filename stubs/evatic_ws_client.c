/* Stand-in for the Evatic client library evatic_ws_client.dll, which can't be had: its one export
 * SendToWebService POSTs the Evatic file's bytes to the server address through libcurl, with HTTP
 * basic auth from account and password and the system id in the header X-System-Id. It checks the
 * server's certificate only when bSslVerification is 1. Returns 0 on a 2xx answer, else the HTTP
 * status, or curl's error code when no answer came. The config and pattern files are not read. */
#include <stdio.h>
#include <stdlib.h>
#include <curl/curl.h>

int SendToWebService(const char *sConfigFile, const char *sEvaticFile, const char *sPatternXML,
                     const char *sServerAddress, const char *sUser, const char *sPassword,
                     int iSystemId, int bSslVerification)
{
    FILE *f = fopen(sEvaticFile, "rb");
    if (f == NULL)
        return CURLE_READ_ERROR;

    fseek(f, 0, SEEK_END);
    long nSize = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *pData = malloc(nSize > 0 ? nSize : 1);
    size_t nRead = fread(pData, 1, nSize, f);
    fclose(f);

    char sHeader[64];
    snprintf(sHeader, sizeof(sHeader), "X-System-Id: %d", iSystemId);
    struct curl_slist *pHeaders = curl_slist_append(NULL, sHeader);
    pHeaders = curl_slist_append(pHeaders, "Content-Type: application/octet-stream");

    CURL *curl = curl_easy_init();
    curl_easy_setopt(curl, CURLOPT_URL, sServerAddress);
    curl_easy_setopt(curl, CURLOPT_POSTFIELDS, pData);
    curl_easy_setopt(curl, CURLOPT_POSTFIELDSIZE_LARGE, (curl_off_t)nRead);
    curl_easy_setopt(curl, CURLOPT_HTTPHEADER, pHeaders);
    curl_easy_setopt(curl, CURLOPT_HTTPAUTH, (long)CURLAUTH_BASIC);
    curl_easy_setopt(curl, CURLOPT_USERNAME, sUser);
    curl_easy_setopt(curl, CURLOPT_PASSWORD, sPassword);
    curl_easy_setopt(curl, CURLOPT_SSL_VERIFYPEER, bSslVerification == 1 ? 1L : 0L);
    curl_easy_setopt(curl, CURLOPT_SSL_VERIFYHOST, bSslVerification == 1 ? 2L : 0L);

    long nStatus = 0;
    CURLcode res = curl_easy_perform(curl);
    if (res == CURLE_OK)
        curl_easy_getinfo(curl, CURLINFO_RESPONSE_CODE, &nStatus);

    curl_easy_cleanup(curl);
    curl_slist_free_all(pHeaders);
    free(pData);

    if (res != CURLE_OK)
        return res;
    return (nStatus >= 200 && nStatus < 300) ? 0 : (int)nStatus;
}
