/* Stand-in for a card reader with a PIN pad: a PKCS#11 module that hands every call on to SoftHSM, which holds
   the cards, except two. C_Login with a NULL PIN logs in with the PIN typed on the pad, here the environment
   variable PINPAD_PIN; C_GetSlotList lists only the slots whose token is initialized, as a reader shows only
   the cards put in it. Built by stubs/setup.sh. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <p11-kit/pkcs11.h>

static CK_FUNCTION_LIST functions;
static CK_FUNCTION_LIST_PTR softhsm;

static CK_RV Login(CK_SESSION_HANDLE session, CK_USER_TYPE user, CK_UTF8CHAR_PTR pin, CK_ULONG length)
{
    if (pin == NULL && getenv("PINPAD_PIN") != NULL)
    {
        pin = (CK_UTF8CHAR_PTR)getenv("PINPAD_PIN");
        length = strlen((char *)pin);
    }
    return softhsm->C_Login(session, user, pin, length);
}

static CK_RV GetSlotList(CK_BBOOL tokenPresent, CK_SLOT_ID_PTR list, CK_ULONG_PTR count)
{
    CK_SLOT_ID all[64];
    CK_ULONG total = 64, found = 0, i;
    CK_TOKEN_INFO info;
    CK_RV rv = softhsm->C_GetSlotList(tokenPresent, all, &total);
    if (rv != CKR_OK)
        return rv;
    for (i = 0; i < total; i++)
    {
        if (softhsm->C_GetTokenInfo(all[i], &info) != CKR_OK || !(info.flags & CKF_TOKEN_INITIALIZED))
            continue;
        if (list != NULL && found < *count)
            list[found] = all[i];
        found++;
    }
    rv = list != NULL && found > *count ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    *count = found;
    return rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    void *module = dlopen("/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW);
    CK_C_GetFunctionList get = module ? (CK_C_GetFunctionList)dlsym(module, "C_GetFunctionList") : NULL;
    if (get == NULL || get(&softhsm) != CKR_OK)
        return CKR_GENERAL_ERROR;
    functions = *softhsm;
    functions.C_GetFunctionList = C_GetFunctionList;
    functions.C_Login = Login;
    functions.C_GetSlotList = GetSlotList;
    *list = &functions;
    return CKR_OK;
}
