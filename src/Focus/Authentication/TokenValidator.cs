/*
 * Validates the encrypted tokens that Token.CreateToken issues. A token whose MD5 is in the black
 * list is refused; otherwise it is decrypted and handed to the standard JwtSecurityTokenHandler
 * validation.
 */
using Focus.Common;
using Focus.DataService;
using Focus.Entity;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

namespace Focus.Authentication
{
    public class TokenValidator : ISecurityTokenValidator
    {
        public int MaximumTokenSizeInBytes { get; set; }

        /// <summary>
        /// Accepts every token string, so this validator always gets to run.
        /// </summary>
        public bool CanReadToken(string securityToken)
        {
            return true;
        }
        public bool CanValidateToken
        {
            get { return true; }
        }

        /// <summary>
        /// 自定义验证方法
        /// </summary>
        /// <param name="securityToken"></param>
        /// <param name="validationParameters"></param>
        /// <param name="validatedToken"></param>
        /// <returns></returns>
        public ClaimsPrincipal ValidateToken(string securityToken, TokenValidationParameters validationParameters, out SecurityToken validatedToken)
        {
            bs_blacktokensrv btokensrv = new bs_blacktokensrv();
            string newtoken = AESCryptoHelper.Decrypt(securityToken);
            // The hash is taken of the still-encrypted string, matching cflag as CreateToken
            // stores it.
            string tokenflag = Md5Helper.CreateMd5Str(securityToken);
            List<bs_blacktoken> arrtokens = btokensrv.Search("cflag=@flag", new { flag = tokenflag });
            btokensrv.Close();
            //是否在黑名单中
            if (arrtokens.Count > 0)
            {
                // A revoked token fails with an exception whose message is "401".
                throw new Exception("401");
            }
            // Signature, issuer, audience and lifetime checks follow the supplied
            // validationParameters.
            var claims = new JwtSecurityTokenHandler().ValidateToken(newtoken, validationParameters, out validatedToken);
            return claims;

        }

    }
}
