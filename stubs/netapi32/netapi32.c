/* Stands in for Netapi32's DsGetDcName and NetApiBufferFree: domains come from the file that
   NETAPI32_DOMAINS names, one a line: FLATNAME dns.name \\dc-address[:port] domain-guid */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct
{
    unsigned int Data1;
    unsigned short Data2, Data3;
    unsigned char Data4[8];
} GUID;

typedef struct
{
    char *DomainControllerName;
    char *DomainControllerAddress;
    unsigned int DomainControllerAddressType;
    GUID DomainGuid;
    char *DomainName;
    char *DnsForestName;
    unsigned int Flags;
    char *DcSiteName;
    char *ClientSiteName;
} DOMAIN_CONTROLLER_INFO;

#define ERROR_NO_SUCH_DOMAIN 1355
#define DS_INET_ADDRESS 1
#define DS_PDC_FLAG 1

int DsGetDcName(const char *computer, const char *domain, void *guid, const char *site, unsigned int flags, DOMAIN_CONTROLLER_INFO **info)
{
    const char *path = getenv("NETAPI32_DOMAINS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char flat[256], dns[256], address[256];
    unsigned int g[11];
    int found = 0;

    *info = NULL;
    while (f && !found && fscanf(f, "%255s %255s %255s %8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", flat, dns, address,
                                 &g[0], &g[1], &g[2], &g[3], &g[4], &g[5], &g[6], &g[7], &g[8], &g[9], &g[10]) == 14)
    {
        found = domain && (strcasecmp(domain, flat) == 0 || strcasecmp(domain, dns) == 0);
    }
    if (f)
    {
        fclose(f);
    }
    if (!found)
    {
        return ERROR_NO_SUCH_DOMAIN;
    }

    /* One block holds the structure and its strings, so NetApiBufferFree is a single free. */
    DOMAIN_CONTROLLER_INFO *dc = calloc(1, sizeof *dc + 3 * 256);
    char *text = (char *)(dc + 1);
    dc->DomainControllerName = strcpy(text, address);
    dc->DomainControllerAddress = strcpy(text + 256, address);
    dc->DomainName = dc->DnsForestName = strcpy(text + 512, dns);
    dc->DomainControllerAddressType = DS_INET_ADDRESS;
    dc->Flags = DS_PDC_FLAG;
    dc->DomainGuid.Data1 = g[0];
    dc->DomainGuid.Data2 = g[1];
    dc->DomainGuid.Data3 = g[2];
    for (int i = 0; i < 8; i++)
    {
        dc->DomainGuid.Data4[i] = g[3 + i];
    }
    *info = dc;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
