/*
 * Windows iphlpapi 的替身（stub）：GetAdaptersInfo、AddIPAddress、DeleteIPAddress。
 * 构建时编译为 libiphlpapi.so 放在程序目录，Mono 按 DllImport("iphlpapi.dll") 载入。
 * 网卡列表取自 getifaddrs：每个有IPv4地址的网卡一项（与 Windows 相同，不含回环），
 * 结构布局与 IPUtil.IpHlpApi 中 C# 声明的结构逐字段一致；地址的 Context 为该地址本身，
 * DeleteIPAddress 按它找到所在网卡。增删地址经 netlink 完成，需要 CAP_NET_ADMIN（root）。
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <ifaddrs.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <net/if.h>
#include <netpacket/packet.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232
#define ERROR_NOT_FOUND 1168
#define ERROR_OBJECT_ALREADY_EXISTS 5010
#define MIB_IF_TYPE_ETHERNET 6

typedef struct {
    char String[16];
} IP_ADDRESS_STRING;

typedef struct IP_ADDR_STRING {
    struct IP_ADDR_STRING *Next;
    IP_ADDRESS_STRING IpAddress;
    IP_ADDRESS_STRING IpMask;
    int32_t Context;
} IP_ADDR_STRING;

typedef struct IP_ADAPTER_INFO {
    struct IP_ADAPTER_INFO *Next;
    int32_t ComboIndex;
    char AdapterName[260];
    char Description[132];
    uint32_t AddressLength;
    uint8_t Address[8];
    int32_t Index;
    uint32_t Type;
    uint32_t DhcpEnabled;
    IP_ADDR_STRING *CurrentIpAddress;
    IP_ADDR_STRING IpAddressList;
    IP_ADDR_STRING GatewayList;
    IP_ADDR_STRING DhcpServer;
    int32_t HaveWins;
    IP_ADDR_STRING PrimaryWinsServer;
    IP_ADDR_STRING SecondaryWinsServer;
    int32_t LeaseObtained;
    int32_t LeaseExpires;
} IP_ADAPTER_INFO;

static int is_v4(const struct ifaddrs *i)
{
    return i->ifa_addr && i->ifa_addr->sa_family == AF_INET && !(i->ifa_flags & IFF_LOOPBACK);
}

static uint32_t v4(const struct sockaddr *sa)
{
    return sa ? ((const struct sockaddr_in *)sa)->sin_addr.s_addr : 0;
}

/* 网卡 i 是否在列表中第一次出现 */
static int first_of(struct ifaddrs *all, struct ifaddrs *i)
{
    for (; all != i; all = all->ifa_next)
        if (is_v4(all) && strcmp(all->ifa_name, i->ifa_name) == 0)
            return 0;
    return 1;
}

int GetAdaptersInfo(IP_ADAPTER_INFO *buf, int64_t *len)
{
    struct ifaddrs *all, *i, *j;
    IP_ADDR_STRING *extra, *last, *s;
    int64_t need;
    int nad = 0, naddr = 0, k = 0;
    uint32_t a;
    if (!len)
        return ERROR_INVALID_PARAMETER;
    if (getifaddrs(&all) != 0)
        return ERROR_GEN_FAILURE;
    for (i = all; i; i = i->ifa_next) {
        if (is_v4(i)) {
            naddr++;
            nad += first_of(all, i);
        }
    }
    /* 网卡结构依次排列，每个网卡第二个起的地址接在其后 */
    need = nad * (int64_t)sizeof(IP_ADAPTER_INFO) + (naddr - nad) * (int64_t)sizeof(IP_ADDR_STRING);
    if (nad == 0) {
        freeifaddrs(all);
        return ERROR_NO_DATA;
    }
    if (!buf || *len < need) {
        *len = need;
        freeifaddrs(all);
        return ERROR_BUFFER_OVERFLOW;
    }
    memset(buf, 0, need);
    extra = (IP_ADDR_STRING *)(buf + nad);
    for (i = all; i; i = i->ifa_next) {
        IP_ADAPTER_INFO *ad;
        if (!is_v4(i) || !first_of(all, i))
            continue;
        ad = &buf[k];
        if (k > 0)
            buf[k - 1].Next = ad;
        k++;
        ad->Index = ad->ComboIndex = if_nametoindex(i->ifa_name);
        strncpy(ad->AdapterName, i->ifa_name, sizeof(ad->AdapterName) - 1);
        strncpy(ad->Description, i->ifa_name, sizeof(ad->Description) - 1);
        ad->Type = MIB_IF_TYPE_ETHERNET;
        for (j = all; j; j = j->ifa_next) {
            if (j->ifa_addr && j->ifa_addr->sa_family == AF_PACKET && strcmp(j->ifa_name, i->ifa_name) == 0) {
                struct sockaddr_ll *ll = (struct sockaddr_ll *)j->ifa_addr;
                ad->AddressLength = ll->sll_halen > 8 ? 8 : ll->sll_halen;
                memcpy(ad->Address, ll->sll_addr, ad->AddressLength);
            }
        }
        last = NULL;
        for (j = i; j; j = j->ifa_next) {
            if (!is_v4(j) || strcmp(j->ifa_name, i->ifa_name) != 0)
                continue;
            s = last ? extra++ : &ad->IpAddressList;
            if (last)
                last->Next = s;
            a = v4(j->ifa_addr);
            inet_ntop(AF_INET, &a, s->IpAddress.String, sizeof(s->IpAddress.String));
            a = v4(j->ifa_netmask);
            inet_ntop(AF_INET, &a, s->IpMask.String, sizeof(s->IpMask.String));
            s->Context = (int32_t)v4(j->ifa_addr);
            last = s;
        }
    }
    freeifaddrs(all);
    return NO_ERROR;
}

static void add_attr(struct nlmsghdr *n, int type, const void *data, int size)
{
    struct rtattr *rta = (struct rtattr *)((char *)n + NLMSG_ALIGN(n->nlmsg_len));
    rta->rta_type = type;
    rta->rta_len = RTA_LENGTH(size);
    memcpy(RTA_DATA(rta), data, size);
    n->nlmsg_len = NLMSG_ALIGN(n->nlmsg_len) + RTA_ALIGN(rta->rta_len);
}

/* 经 netlink 增加或删除网卡 ifindex 上的地址，返回 0 或 -errno */
static int nl_addr(int type, int flags, uint32_t addr, int prefix, int ifindex)
{
    struct {
        struct nlmsghdr n;
        struct ifaddrmsg i;
        char attrs[64];
    } req;
    char reply[512];
    struct sockaddr_nl sa;
    struct nlmsghdr *h = (struct nlmsghdr *)reply;
    int fd, n;
    memset(&req, 0, sizeof(req));
    memset(&sa, 0, sizeof(sa));
    sa.nl_family = AF_NETLINK;
    req.n.nlmsg_len = NLMSG_LENGTH(sizeof(struct ifaddrmsg));
    req.n.nlmsg_type = type;
    req.n.nlmsg_flags = NLM_F_REQUEST | NLM_F_ACK | flags;
    req.n.nlmsg_seq = 1;
    req.i.ifa_family = AF_INET;
    req.i.ifa_prefixlen = prefix;
    req.i.ifa_index = ifindex;
    add_attr(&req.n, IFA_LOCAL, &addr, 4);
    add_attr(&req.n, IFA_ADDRESS, &addr, 4);
    fd = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE);
    if (fd < 0)
        return -errno;
    if (sendto(fd, &req, req.n.nlmsg_len, 0, (struct sockaddr *)&sa, sizeof(sa)) < 0) {
        n = -errno;
        close(fd);
        return n;
    }
    n = recv(fd, reply, sizeof(reply), 0);
    close(fd);
    if (n < (int)NLMSG_LENGTH(sizeof(struct nlmsgerr)))
        return -EIO;
    if (h->nlmsg_type == NLMSG_ERROR)
        return ((struct nlmsgerr *)NLMSG_DATA(h))->error;
    return 0;
}

int AddIPAddress(int32_t Address, int32_t IpMask, int IfIndex, void **NTEContext, void **NTEInstance)
{
    int rc = nl_addr(RTM_NEWADDR, NLM_F_CREATE | NLM_F_EXCL, (uint32_t)Address,
                     __builtin_popcount((uint32_t)IpMask), IfIndex);
    if (NTEContext)
        *NTEContext = (void *)(intptr_t)Address;
    if (NTEInstance)
        *NTEInstance = 0;
    if (rc == -EEXIST)
        return ERROR_OBJECT_ALREADY_EXISTS;
    return rc == 0 ? NO_ERROR : ERROR_GEN_FAILURE;
}

int DeleteIPAddress(void *NTEContext)
{
    uint32_t addr = (uint32_t)(intptr_t)NTEContext;
    struct ifaddrs *all, *i;
    int rc = 1;
    if (getifaddrs(&all) != 0)
        return ERROR_GEN_FAILURE;
    for (i = all; i && rc == 1; i = i->ifa_next) {
        if (i->ifa_addr && i->ifa_addr->sa_family == AF_INET && v4(i->ifa_addr) == addr)
            rc = nl_addr(RTM_DELADDR, 0, addr, __builtin_popcount(v4(i->ifa_netmask)), if_nametoindex(i->ifa_name));
    }
    freeifaddrs(all);
    if (rc == 1)
        return ERROR_NOT_FOUND;
    return rc == 0 ? NO_ERROR : ERROR_GEN_FAILURE;
}
