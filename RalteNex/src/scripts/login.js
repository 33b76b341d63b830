// Sign-in pages (Default.aspx, login.aspx): the password policy check before the Login control posts, the
// change-password dialog, and the auto-login through CheckAutoCreditential (Default.aspx, ?username=&password=).
$(function () {
    var button = $('#DefaultLogin_LoginButton');
    var checked = false;

    function signIn() {
        checked = true;
        button.click();
    }

    function warn(panel) {
        $('#' + panel).dialog({ modal: true, width: 400, title: $('#changepasswd_Dialog').attr('title') });
    }

    function ChangePasswordDialog(mustChange) {
        var dialog = $('#changepasswd_Dialog');
        $('#dtxtusername').val($('#DefaultLogin_UserName').val());
        $('#dtxtoldpwd').val($('#DefaultLogin_Password').val());
        dialog.find('.changepwd-answer').html($('#' + (mustChange ? 'Changepwd_warning' : 'Changepwd_warning2')).html());
        var buttons = {};
        buttons['OK'] = function () {
            PageMethods.Changepassword($('#dtxtusername').val(), $('#dtxtoldpwd').val(), $('#dtxtnewpwd').val(), $('#dtxtconfirmpwd').val(), function (answer) {
                if (answer === '3') {
                    $('#DefaultLogin_Password').val($('#dtxtnewpwd').val());
                    dialog.dialog('close');
                    signIn();
                } else {
                    dialog.find('.changepwd-answer').html(ChangePasswordMessage(answer));
                }
            });
        };
        if (!mustChange) buttons['Skip'] = function () { dialog.dialog('close'); signIn(); };
        dialog.dialog({ modal: true, width: 420, buttons: buttons });
    }

    button.click(function () {
        if (checked) return true;
        PageMethods.Checkpolicy($('#DefaultLogin_UserName').val(), $('#DefaultLogin_Password').val(), function (answer) {
            if (answer.indexOf('must') === 0) ChangePasswordDialog(true);
            else if (answer.indexOf('yes') === 0) ChangePasswordDialog(false);
            else if (answer === 'cannot') warn('Changepwd_warning_cannot');
            else if (answer === 'locked') warn('Toomany_attempts_warning');
            else signIn();
        }, function () { signIn(); });
        return false;
    });

    var query = new URLSearchParams(window.location.search);
    // tried once a visit: after a refused post the Login control keeps the user name and shows the refusal
    if ($('#autologintext').length && query.get('username') && !$('#DefaultLogin_UserName').val()) {
        PageMethods.CheckAutoCreditential(query.get('username'), query.get('password') || '', function (answer) {
            if (answer === 'allow') {
                $('#DefaultLogin_UserName').val(query.get('username'));
                $('#DefaultLogin_Password').val(query.get('password'));
                signIn();
            } else {
                $('#autologintext').text(answer);
            }
        });
    }
});
